/*
 * Carries the target group or groups, the field definitions and the search limits that an
 * add-members view needs. The CanAdd flags, MinSearchChars and DisallowWildcardSymbols read
 * CommonSettings through the stored helper each time they are accessed, so they are not copied at
 * construction.
 */
using ADGroupManagerWeb.Helpers;
using System.Collections.Generic;

namespace ADGroupManagerWeb.Models
{
    public class AddMembersViewModel
    {
        public string GroupName { get; set; }
        public string GroupDN { get; set; }

        // Lists for multi-group support
        public List<string> GroupDNs { get; set; } = new List<string>();
        public List<string> GroupNames { get; set; } = new List<string>();
        /// <summary>
        /// True only with two or more DNs; a list with one entry counts as single-group, and so
        /// does a null list.
        /// </summary>
        public bool IsMultiGroup => GroupDNs != null && GroupDNs.Count > 1;
        public List<FieldInfo> Fields { get; set; }
        public SettingsHelper _settingsHelper;

        /// <summary>
        /// If the constructor was given a null helper, reading any of these settings-backed
        /// properties throws NullReferenceException.
        /// </summary>
        public bool CanAddUsers { get => _settingsHelper.CommonSettings.CanAddUserType; }
        public bool CanAddComputers { get => _settingsHelper.CommonSettings.CanAddComputerType; }
        public bool CanAddGroups { get => _settingsHelper.CommonSettings.CanAddGroupType; }
        public bool CanAddContacts { get => _settingsHelper.CommonSettings.CanAddContactType; }
        public int MinSearchChars { get => _settingsHelper.CommonSettings.MinSearchChars; }
        public bool DisallowWildcardSymbols { get => _settingsHelper.CommonSettings.DisallowWildcardSymbols; }

        public AddMembersViewModel(SettingsHelper settingsHelper)
        {
            _settingsHelper = settingsHelper;
        }
    }
}
