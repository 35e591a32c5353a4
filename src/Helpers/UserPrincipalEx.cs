/*
 * Adds six organisation attributes to `UserPrincipal`, each a string property backed by
 * `ExtensionGet` and `ExtensionSet` on one directory attribute. A set value is held on the
 * principal until the caller saves it. `FindByIdentity` returns this subclass so the extra
 * properties are available on a found user.
 */
using System.DirectoryServices.AccountManagement;

namespace ADGroupManagerWeb.Helpers;

// Extension of UserPrincipal to support additional attributes not included in standard UserPrincipal
// (used to read and edit the organisation fields of a member)
[DirectoryObjectClass("user")]
[DirectoryRdnPrefix("CN")]
public class UserPrincipalEx : UserPrincipal
{
    public UserPrincipalEx(PrincipalContext context)
        : base(context)
    {
    }

    [DirectoryProperty("department")]
    public string Department
    {
        get => Attribute("department");
        set => Attribute("department", value);
    }

    [DirectoryProperty("division")]
    public string Division
    {
        get => Attribute("division");
        set => Attribute("division", value);
    }

    [DirectoryProperty("company")]
    public string Company
    {
        get => Attribute("company");
        set => Attribute("company", value);
    }

    [DirectoryProperty("title")]
    public string JobTitle
    {
        get => Attribute("title");
        set => Attribute("title", value);
    }

    [DirectoryProperty("physicalDeliveryOfficeName")]
    public string Office
    {
        get => Attribute("physicalDeliveryOfficeName");
        set => Attribute("physicalDeliveryOfficeName", value);
    }

    [DirectoryProperty("employeeNumber")]
    public string EmployeeNumber
    {
        get => Attribute("employeeNumber");
        set => Attribute("employeeNumber", value);
    }

    /// <summary>
    /// Passing `typeof(UserPrincipalEx)` makes the search build this subclass. The base
    /// `FindByIdentity` would return a plain `UserPrincipal`, and the cast would fail.
    /// </summary>
    new public static UserPrincipalEx FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
    {
        return (UserPrincipalEx)FindByIdentityWithType(context, typeof(UserPrincipalEx), identityType, identityValue);
    }

    /// <summary>
    /// Returns null unless the attribute holds exactly one value. A user with no department, or
    /// with several values, gets null.
    /// </summary>
    private string Attribute(string name) => (ExtensionGet(name).Length != 1) ? null : (string)ExtensionGet(name)[0];

    // An empty value clears the attribute, as the string properties of UserPrincipal do
    private void Attribute(string name, string value) => ExtensionSet(name, string.IsNullOrEmpty(value) ? null : value);
}
