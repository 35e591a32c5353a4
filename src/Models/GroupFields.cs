/*
 * Holds the string keys for group fields as constants, so code can refer to each field by name
 * instead of by a repeated literal.
 */
using System.DirectoryServices.AccountManagement;
using System.Dynamic;

namespace ADGroupManagerWeb.Models
{
    public static class GroupFields
    {
        public const string Name = "name";
        public const string DisplayName = "displayName";
        public const string DistinguishedName = "distinguishedName";
        public const string Description = "description";
        /// <summary>
        /// The group type and the group scope are kept under separate keys.
        /// </summary>
        public const string GroupType = "groupType";
        public const string GroupScope = "groupScope";
        public const string DirectMemberCount = "directMemberCount";
        public const string Created = "created";
        public const string Modified = "modified";
        public const string Email = "email";
        public const string ManagedBy = "managedBy";
        public const string Info = "info";
    }
}
