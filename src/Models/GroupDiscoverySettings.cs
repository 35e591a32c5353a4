/*
 * Configures group discovery: an on/off switch, OU include and exclude filters, result and
 * search-length limits, and which request channels are offered.
 */
using System.ComponentModel.DataAnnotations;

namespace ADGroupManagerWeb.Models
{
    public class GroupDiscoverySettings
    {
        [Display(Name = "Enable Group Discovery")]
        public bool EnableGroupDiscovery { get; set; }

        /// <summary>
        /// When empty, every OU is included. Several OUs are joined by ';', the same separator
        /// GroupDiscoveryExcludedOUs uses.
        /// </summary>
        [Display(Name = "Group Discovery OU Filter (Separated by semicolons. If empty, all OUs are included)")]
        public string GroupDiscoveryOUFilter { get; set; }

        [Display(Name = "Group Discovery Excluded OUs (Separated by semicolons)")]
        public string GroupDiscoveryExcludedOUs { get; set; }

        /// <summary>
        /// Defaults to 100 results; the other unset values default to a 3-character minimum and
        /// search required.
        /// </summary>
        [Display(Name = "Maximum number of results in Group Discovery")]
        public int GroupDiscoveryMaxResults { get; set; } = 100;

        [Display(Name = "Require search terms (If disabled, users can see all groups without searching)")]
        public bool GroupDiscoveryRequireSearch { get; set; } = true;

        [Display(Name = "Minimum characters required for search")]
        public int GroupDiscoveryMinSearchChars { get; set; } = 3;

        [Display(Name = "Enable direct email requests (Opens mailto link to contact manager)")]
        public bool EnableDirectEmailRequests { get; set; } = false;

        /// <summary>
        /// When false, the pending-requests notification component returns its Empty view without
        /// querying any requests.
        /// </summary>
        [Display(Name = "Enable in-app access requests (Allows users to request access through the application)")]
        public bool EnableInAppRequests { get; set; } = false;
    }
}
