namespace ADGroupManagerWeb.Models;
/// <summary>
/// Stored text entry pairing a lookup Key with default and custom wording, grouped by Category.
/// </summary>
public class UITranslation
{
    public int ID { get; set; }
    public string? Key { get; set; }
    public string? DefaultText { get; set; }
    public string? CustomText { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
}
