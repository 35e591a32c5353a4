/*
 * Describes a managed group for display and serialization. The raw SID is excluded from both JSON
 * and data-contract output, and GroupType starts as "Unknown" until it is set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace ADGroupManagerWeb.Models
{
    public class ManagedGroup
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Created { get; set; }
        public string Modified { get; set; }
        public string Description { get; set; }
        public string DistinguishedName { get; set; }
        public string Email { get; set; }
        public int GroupID { get; set; }
        public string GroupType { get; set; } = "Unknown";

        /// <summary>
        /// Only the string form in SIDValue is serialized. On deserialization, the read-only
        /// SIDValue cannot be assigned, so SID stays null and SIDValue reads as "".
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public SecurityIdentifier? SID { get; set; }

        /// <summary>
        /// Returns the SID's string form, or "" when no SID is set.
        /// </summary>
        public string SIDValue
        {
            get
            {
                if (SID != null)
                    return SID.Value;
                return string.Empty;
            }
        }

        public string GroupScope { get; set; }
        public int DirectMemberCount{ get; set; }
        public string ManagedBy { get; set; }
        public string Info { get; set; }
    }
}
