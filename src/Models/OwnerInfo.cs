/*
 * Plain holder for one owner's directory identity, contact email and type.
 */
namespace ADGroupManagerWeb.Models;
public class OwnerInfo
{
    public string? DistinguishedName { get; set; }
    public string? SamAccountName { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? OwnerType { get; set; }
    public bool IsGroup { get; set; }
}
