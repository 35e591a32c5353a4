/*
 * Holds application-wide options. The Display names label the form fields, and the Range and
 * Required attributes are checked during model validation. Properties without an initializer start
 * as false or null. Those with initializers, such as logging, export and member-type permissions,
 * start enabled unless a caller sets them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ADGroupManagerWeb.Models
{
    public class CommonSettings
    {
        [Display(Name = "Default domain name")]
        public string DefaultDomainName { get; set; }

        [Display(Name = "User can edit group data?")]
        public bool AllowEditGroupData { get; set; }

        [Display(Name = "User can edit member data?")]
        public bool AllowEditMemberData { get; set; }

        [Display(Name = "Site title")]
        public string AppTitle { get; set; }

        [Display(Name = "Tagline")]
        public string Tagline { get; set; }

        /// <summary>
        /// In these C# literals the doubled backslashes render as single ones, so the label shows
        /// \wwwroot\images.
        /// </summary>
        [Display(Name = "Logo small (Recommended size: 32px x 32px). You can replace the default logo in the \\wwwroot\\images folder or specify a different URL")]
        public string LogoSmall { get; set; }

        [Display(Name = "Logo big (Recommended size: 128px x 128px). You can replace the default logo in the \\wwwroot\\images folder or specify a different URL")]
        public string LogoBig { get; set; }

        [Display(Name = "Footer")]
        public string Footer { get; set; }

        [Display(Name = "Navigation background color")]
        public string BGColor { get; set; }

        [Display(Name = "Short information about use for end users")]
        public string AllGroupsInfoText { get; set; }

        /// <summary>
        /// Defaults to false. When enabled, add and remove operations are gated by the current
        /// user's own write permission.
        /// </summary>
        [Display(Name = "Enforce User Permission Checks (When enabled, the system checks if the current user has adequate permissions to add or remove group members.)")]
        public bool CheckPermsToWriteMembers { get; set; }

        [Display(Name = "Activate Extended Search (Toggle this to include the 'description' attribute in searches for adding new group members, alongside the usual 'name' attribute.)")]
        public bool SearchInDescription { get; set; }

        [Display(Name = "Activate Broad Search Matching (Enable this option to search for group members using a 'contains' condition, which includes matches found anywhere in the name or description, not just those that start with your query.)")]
        public bool UseContainFilter { get; set; }

        /// <summary>
        /// This value and ExcludedOU are single strings that hold several OUs joined by ';'.
        /// Splitting them happens wherever they are consumed.
        /// </summary>
        [Display(Name = "Include only these OUs in search results (Specify multiple OUs separated by semicolons ';'). Leave empty to include all OUs.")]
        public string AllowedOU { get; set; }

        [Display(Name = "Exclude these OUs from search results (Specify multiple OUs separated by semicolons ';')")]
        public string ExcludedOU { get; set; }

        [Display(Name = "Enable Bulk Add Members (Allow semicolon-separated input for adding multiple members)")]
        public bool EnableBulkAdd { get; set; }

        [Display(Name = "Enable Bulk Remove Members (Allow semicolon-separated input for removing multiple members)")]
        public bool EnableBulkRemove { get; set; }

        [Display(Name = "Enable Time-Limited Group Membership")]
        public bool EnableTimeLimitedMembership { get; set; }
        
        [Display(Name = "Enable Multi-Group Add (Allow managers to select multiple groups and add members to all at once)")]
        public bool EnableMultiGroupAdd { get; set; }

        /// <summary>
        /// The initializer makes logging on by default for a new instance; a settings source that
        /// omits the property leaves it true.
        /// </summary>
        [Display(Name = "Is logging enabled?")]
        public bool IsLoggingEnabled { get; set; } = true;

        [Display(Name = "Can a user change a domain name?")]
        public bool CanUserChangeDomainName { get; set; } = true;

        /// <summary>
        /// Validation accepts 1 through 180, and the default of 30 falls inside that range. Because
        /// an int always has a value, Required only matters when the form posts an empty or
        /// unparseable field.
        /// </summary>
        [Display(Name = "License expiration reminder(days before the end)")]
        [Range(1, 180, ErrorMessage = "Please enter a value between 1 and 180 days")]
        [Required(ErrorMessage = "License expiration reminder days is required")]
        public int LicenseExpireReminderInDays { get; set; } = 30;

        /// <summary>
        /// Together with the three flags below, this value is read by AddMembersViewModel as
        /// CanAddUsers, CanAddComputers, CanAddGroups and CanAddContacts. All four default to true.
        /// </summary>
        [Display(Name = "Users")]
        public bool CanAddUserType { get; set; } = true;

        [Display(Name = "Computers")]
        public bool CanAddComputerType { get; set; } = true;

        [Display(Name = "Groups")]
        public bool CanAddGroupType { get; set; } = true;

        [Display(Name = "Contacts")]
        public bool CanAddContactType { get; set; } = true;

        [Display(Name = "Users can export data to Excel?")]
        public bool AllowExportToXLSX { get; set; } = true;

        [Display(Name = "Users can export data to PDF?")]
        public bool AllowExportToPDF { get; set; } = true;

        /// <summary>
        /// Validation bounds this to 1–10 with a default of 1. AddMembersViewModel exposes it as
        /// MinSearchChars.
        /// </summary>
        [Display(Name = "Search query minimum length")]
        [Range(1, 10, ErrorMessage = "Please enter a value between 1 and 10")]
        public int MinSearchChars { get; set; } = 1;

        /// <summary>
        /// Defaults to true. AddMembersViewModel passes it through as DisallowWildcardSymbols.
        /// </summary>
        [Display(Name = "Safe search queries (Allow only lowercase, uppercase Latin letters, numbers and spaces)")]
        public bool DisallowWildcardSymbols { get; set; } = true;

        [Display(Name = "Show Security Groups")]
        public bool CanSeeSecurityGroups { get; set; } = true;

        [Display(Name = "Show Distribution groups")]
        public bool CanSeeDistributionGroups { get; set; } = true;
    }
}
