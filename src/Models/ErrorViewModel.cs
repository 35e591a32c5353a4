/*
 * Carries error-page data. ShowRequestId is true only for a non-null, non-empty RequestId.
 */
using System.Collections.Generic;

namespace ADGroupManagerWeb.Models
{
    public class ErrorViewModel
    {
        public string? RequestId { get; set; }
        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
        public string ErrorMessage { get; set; }
        public string AdditionalDetails { get; set; }
        public Dictionary<string, string> DevelopmentDetails { get; set; }
    }
}
