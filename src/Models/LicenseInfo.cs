using System;
using System.Collections.Generic;
using System.Linq;

namespace ADGroupManagerWeb.Models
{
    /// <summary>
    /// License state together with per-module flags; modules are matched by code without regard to
    /// case.
    /// </summary>
    public class LicenseInfo
    {
        public bool NoLicenseData { get; set; } = true;
        public bool IsTrial { get; set; }
        public bool TrialExpired { get; set; }
        public DateTime TrialEndDate { get; set; }

        public bool IsLicenseValid { get; set; }
        public bool IsLicenseActive { get; set; }
        public DateTime LicenseEndDate { get; set; }
        public bool LicenseSoonToExpire { get; set; }

        public string Email { get; set; }
        public string Company { get; set; }
        public string OrderNumber { get; set; }

        // Enabled modules
        public List<string> EnabledModules { get; set; } = new List<string> { "GM" }; // Default to GroupManager

        // Module trial fields
        public List<string> TrialModules { get; set; } = new List<string>();
        public DateTime TrialModulesEndDate { get; set; }
        public bool TrialModulesExpired { get; set; }

        // Method to check if a specific module is enabled and trial related
        public bool IsModuleEnabled(string moduleCode)
        {
            // Check if module is directly enabled in license
            if (EnabledModules.Contains(moduleCode, StringComparer.OrdinalIgnoreCase))
                return true;

            // Check if module is enabled via trial
            if (!TrialModulesExpired && TrialModules.Contains(moduleCode, StringComparer.OrdinalIgnoreCase))
                return true;

            return false;
        }

        // Method to check if a module is in trial mode
        public bool IsModuleTrial(string moduleCode)
        {
            // Return true only if module is in trial AND not directly enabled
            return !EnabledModules.Contains(moduleCode, StringComparer.OrdinalIgnoreCase) &&
                   !TrialModulesExpired &&
                   TrialModules.Contains(moduleCode, StringComparer.OrdinalIgnoreCase);
        }

        // Helper properties for module access
        public bool HasGroupManager => IsModuleEnabled("GM");
        public bool HasSelfServicePortal => IsModuleEnabled("SSP");

        // Helper property to check if any module is in trial
        public bool HasAnyModuleTrial => TrialModules.Count > 0 && !TrialModulesExpired;
    }
}
