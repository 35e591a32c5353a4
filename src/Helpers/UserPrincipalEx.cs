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
        set => ExtensionSet("department", value);
    }

    [DirectoryProperty("division")]
    public string Division
    {
        get => Attribute("division");
        set => ExtensionSet("division", value);
    }

    [DirectoryProperty("company")]
    public string Company
    {
        get => Attribute("company");
        set => ExtensionSet("company", value);
    }

    [DirectoryProperty("title")]
    public string JobTitle
    {
        get => Attribute("title");
        set => ExtensionSet("title", value);
    }

    [DirectoryProperty("physicalDeliveryOfficeName")]
    public string Office
    {
        get => Attribute("physicalDeliveryOfficeName");
        set => ExtensionSet("physicalDeliveryOfficeName", value);
    }

    [DirectoryProperty("employeeNumber")]
    public string EmployeeNumber
    {
        get => Attribute("employeeNumber");
        set => ExtensionSet("employeeNumber", value);
    }

    new public static UserPrincipalEx FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
    {
        return (UserPrincipalEx)FindByIdentityWithType(context, typeof(UserPrincipalEx), identityType, identityValue);
    }

    private string Attribute(string name) => (ExtensionGet(name).Length != 1) ? null : (string)ExtensionGet(name)[0];
}
