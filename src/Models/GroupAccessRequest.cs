/*
 * Stores one access request. The pending-request notification counts rows that are Pending and
 * unread, matching them to a manager by ManagerSIDValue or ManagerUsername variants, or by
 * ManagerDistinguishedName when ManagerIsGroup is set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ADGroupManagerWeb.Models
{
    /// <summary>
    /// Represents a request to join a group from a manager or the group discovery feature
    /// </summary>
    public class GroupAccessRequest
    {
        [Key]
        public int ID { get; set; }

        [Required]
        public string RequesterUsername { get; set; }

        public string RequesterDisplayName { get; set; }

        public string RequesterEmail { get; set; }

        [Required]
        public string TargetGroupDN { get; set; }

        [Required]
        public string TargetGroupName { get; set; }

        public string? ManagerUsername { get; set; }

        public string? ManagerDisplayName { get; set; }

        public string? ManagerEmail { get; set; }

        public string? RequestMessage { get; set; }

        [Required]
        public DateTime RequestDate { get; set; } = DateTime.Now;

        public DateTime? ResponseDate { get; set; }

        public string? ResponseMessage { get; set; }

        /// <summary>
        /// Status is free text. The notification logic compares it only against the literal
        /// "Pending".
        /// </summary>
        [Required]
        public string Status { get; set; } = "Pending";

        [Required]
        public bool IsRead { get; set; } = false;

        /// <summary>
        /// When true, matching uses the current user's group memberships against
        /// ManagerDistinguishedName instead of a user SID or name.
        /// </summary>
        public bool ManagerIsGroup { get; set; } = false;

        public string? ManagerDistinguishedName { get; set; }

        public string? ManagerSIDValue { get; set; }
    }
}
