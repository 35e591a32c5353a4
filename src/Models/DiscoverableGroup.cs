/*
 * Describes a group shown in discovery results, including its manager's contact details, and
 * builds a ready-to-use mailto link for requesting access.
 */
using System;

namespace ADGroupManagerWeb.Models
{
    public class DiscoverableGroup
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DistinguishedName { get; set; }
        public string GroupType { get; set; }
        public string GroupScope { get; set; }
        public string Created { get; set; }
        public string Modified { get; set; }
        public string ManagedBy { get; set; }
        public string ManagerDisplayName { get; set; }
        public string ManagerUsername { get; set; }
        public string ManagerEmail { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        /// <summary>
        /// Returns "" when there is no manager email. Otherwise it uses the configured subject and
        /// body, with every {GroupName} replaced by Name, or falls back to default text. For
        /// example, with Name "Sales" and no subject set, the subject becomes "Request access to
        /// Sales" and is then encoded as "Request%20access%20to%20Sales".
        /// </summary>
        public string EmailLink
        {
            get
            {
                if (string.IsNullOrEmpty(ManagerEmail))
                {
                    return "";
                }

                var subject = !string.IsNullOrEmpty(EmailSubject) ? 
                    EmailSubject.Replace("{GroupName}", Name) : 
                    $"Request access to {Name}";

                var body = !string.IsNullOrEmpty(EmailBody) ? 
                    EmailBody.Replace("{GroupName}", Name) : 
                    $"Hello, I would like to request access to the {Name} group. Thank you.";

                // Percent-encoding keeps spaces, '&' and '?' from breaking the query string.
                // ManagerEmail itself is inserted unencoded.
                subject = System.Uri.EscapeDataString(subject);
                body = System.Uri.EscapeDataString(body);

                return $"mailto:{ManagerEmail}?subject={subject}&body={body}";
            }
        }

        // Helper property to check if manager exists
        public bool HasManager => !string.IsNullOrEmpty(ManagedBy);

        // Helper property to check if manager has email
        public bool HasManagerEmail => !string.IsNullOrEmpty(ManagerEmail);
    }
}
