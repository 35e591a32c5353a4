/*
 * Holds three string values with public setters and no logic.
 */
namespace ADGroupManagerWeb.Models
{
    public class LicenseKeyData
    {
        public string TrialKey { get; set; }
        public string AppKey1 { get; set; }
        public string AppKey2 { get; set; }
    }
}
