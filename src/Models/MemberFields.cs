/*
 * Holds the string keys for member fields as constants, so each field is named in one place
 * instead of by a repeated literal.
 */
using System;

namespace ADGroupManagerWeb.Models
{
    public static class MemberFields
    {
        public const string Name = "name";
        public const string Username = "username";
        public const string DisplayName = "displayName";
        public const string DistinguishedName = "distinguishedName";
        public const string Description = "description";
        public const string DomainName = "domainName";
        public const string Office = "office";
        public const string Department = "department";
        public const string Division = "division";
        public const string Manager = "manager";
        public const string JobTitle = "jobTitle";
        public const string EmployeeID = "employeeID";
        public const string EmployeeNumber = "employeeNumber";
        public const string Type = "type";
        /// <summary>
        /// The constant's name does not match its value. AccountDisabled maps to
        /// "accountStatusText", so the key names a status text and not a flag.
        /// </summary>
        public const string AccountDisabled = "accountStatusText";
        public const string Email = "email";
        public const string TelephoneNumber = "telephoneNumber";
        public const string Company = "company";
        /// <summary>
        /// The first and last name keys are camelCase, like every other key here.
        /// </summary>
        public const string FirstName = "firstName";
        public const string LastName = "lastName";
    }
}
