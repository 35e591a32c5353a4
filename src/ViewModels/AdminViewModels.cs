using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.ViewModels
{
    /// <summary>
    /// The fields page: the group fields and the member fields.
    /// </summary>
    public class FieldsViewModel
    {
        public List<Models.FieldInfo> GroupFields { get; set; }
        public List<Models.FieldInfo> MemberFields { get; set; }
    }

    /// <summary>
    /// One flag of one field: Field is IsAvailable, IsVisible or IsEditable.
    /// </summary>
    public class FieldUpdateDto
    {
        public int Id { get; set; }
        public string Field { get; set; }
        public bool Value { get; set; }
    }

    /// <summary>
    /// The kind of fields to reset: "Group" or "Member".
    /// </summary>
    public class ResetFieldsDto
    {
        public string FieldType { get; set; }
    }

    /// <summary>
    /// One custom text posted from the customisation page.
    /// </summary>
    public class TranslationUpdateModel
    {
        public int ID { get; set; }
        public string CustomText { get; set; }
    }

    /// <summary>
    /// The customisation page: the UI texts by category.
    /// </summary>
    public class CustomizationViewModel
    {
        public List<UITranslation> ButtonTranslations { get; set; }
        public List<UITranslation> MessageTranslations { get; set; }
        public List<UITranslation> LabelTranslations { get; set; }
        public List<UITranslation> LoginTranslations { get; set; }
        public List<UITranslation> FieldTranslations { get; set; }
        public List<UITranslation> BrandingTranslations { get; set; }
        public List<UITranslation> EmailTranslations { get; set; }
    }

    /// <summary>
    /// The counters of the access requests page.
    /// </summary>
    public class AccessRequestsViewModel
    {
        public int TotalRequests { get; set; }
        public int PendingRequests { get; set; }
        public int ApprovedRequests { get; set; }
        public int DeniedRequests { get; set; }
    }

    /// <summary>
    /// An administrator's decision on an access request.
    /// </summary>
    public class AccessRequestActionDto
    {
        public int Id { get; set; }
        public string Status { get; set; }
        public string ResponseMessage { get; set; }
    }
}
