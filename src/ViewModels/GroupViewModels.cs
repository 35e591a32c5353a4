using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.ViewModels
{
    /// <summary>
    /// The managed groups page: the group fields and what the settings allow.
    /// </summary>
    public class ViewGroupViewModel
    {
        public List<Models.FieldInfo> Fields { get; set; }
        public bool CanEditGroupData { get; set; }
        public bool AllowExportToXLSX { get; set; }
        public bool AllowExportToPDF { get; set; }
        public bool EnableMultiGroupAdd { get; set; }
    }

    /// <summary>
    /// The members page of one group.
    /// </summary>
    public class ViewMembersModel
    {
        public List<Models.FieldInfo> Fields { get; set; }
        public string GroupDN { get; set; }
        public string GroupName { get; set; }
        public bool CanEditMemberData { get; set; }
        public bool AllowExportToPDF { get; set; }
        public bool AllowExportToXLSX { get; set; }
        public SettingsHelper SettingsHelper { get; set; }
        public bool ShowAllGroupOwners { get; set; }
    }

    /// <summary>
    /// The edit form of a member row: the row and the editable member fields.
    /// </summary>
    public class EditMemberViewModel
    {
        public Member Member { get; set; }
        public List<Models.FieldInfo> Fields { get; set; }
    }

    /// <summary>
    /// The edit form of a group row: the row and the editable group fields.
    /// </summary>
    public class EditGroupViewModel
    {
        public ManagedGroup Group { get; set; }
        public List<Models.FieldInfo> Fields { get; set; }
    }

    /// <summary>
    /// The group discovery page: the search rules and the kinds of request that are on.
    /// </summary>
    public class DiscoverGroupsViewModel
    {
        public int MinSearchChars { get; set; }
        public bool RequireSearch { get; set; }
        public bool EnableDirectEmailRequests { get; set; }
        public bool EnableInAppRequests { get; set; }
    }
}
