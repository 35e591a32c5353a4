/*
 * Model for one directory entry, holding its identity and profile attributes as plain properties.
 * The raw SID object is kept out of serialization and mapping, and its string form is exposed
 * instead.
 */
using System.ComponentModel;

namespace ADGroupManagerWeb.Models
{
    public class Member
    {
        public string Name { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// The SID object is excluded from JSON, data-contract serialization and mapping, so
        /// SIDValue carries it as a string.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Security.Principal.SecurityIdentifier SID { get; set; }
        /// <summary>
        /// Read-only, so it yields an empty string rather than null when SID is unset.
        /// </summary>
        public string SIDValue { get => SID != null ? SID.Value : string.Empty; }
        public string GUIDValue { get; set; }
        /// <summary>
        /// DistinguishedName is the entity key.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string DistinguishedName { get; set; }
        public string DomainName { get; set; }
        public int PrimaryGroupID { get; set; }
        public string Office { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Telephone Number")]
        public string TelephoneNumber { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Job Title")]
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string Manager { get; set; }
        public string Division { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Employee ID")]
        public string EmployeeID { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Employee Number")]
        public string EmployeeNumber { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// The match is case-sensitive and applies only to "User" or "Computer", giving "Disabled"
        /// or "Enabled" from AccountDisabled. Any other Type, such as "Group" or null, gives "".
        /// </summary>
        public string AccountStatusText { get => Type == "User" || Type == "Computer" ? AccountDisabled ? "Disabled" : "Enabled" : ""; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Account Status")]
        public bool AccountDisabled { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Display Name")]
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>
        /// Only Name is set, and every other property keeps its default.
        /// </summary>
        public Member(string name)
        {
            this.Name = name;
        }

        public Member()
        {
        }
    }
}
