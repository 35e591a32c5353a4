using System.DirectoryServices.AccountManagement;

namespace ADGroupManagerWeb.Helpers;

// Extension of GroupPrincipal to support additional attributes not included in standard GroupPrincipal
// (used to read mail and notes)
[DirectoryObjectClass("group")]
[DirectoryRdnPrefix("CN")]
public class GroupPrincipalEx : GroupPrincipal
{
    [DirectoryProperty("mail")]
    public string EmailAddress
    {
        // Only exactly one mail value is returned; an absent or multi-valued attribute reads as
        // null.
        get { return (ExtensionGet("mail").Length != 1) ? null : (string)ExtensionGet("mail")[0]; }
        set { ExtensionSet("mail", value); }
    }

    [DirectoryProperty("info")]
    public string Notes
    {
        // Same single-value rule as EmailAddress: no info value or several values give null.
        get { return (ExtensionGet("info").Length != 1) ? null : (string)ExtensionGet("info")[0]; }
        set { ExtensionSet("info", value); }
    }

    public GroupPrincipalEx(PrincipalContext context)
        : base(context)
    {
    }

    public GroupPrincipalEx(PrincipalContext context, string samAccountName)
        : base(context, samAccountName)
    {
    }

    // This method performs the findByIdentity operation over the GroupPrincipalEx.
    // @context (IN) - The PrincipalContext object representing the connection to the AD DS box.
    // @identityType (IN) - An IdentityType enumeration that specifies the type of input string
    // @identityValue (IN) - the value of the security principal's identity attribute
    // The method returns a GroupPrincipalEx object, or null (Nothing in VB) if no matching
    // security principal is found. 
    // Throws:
    // ArgumentException - if identityValue or identityType are not valid or not supported.
    // MultipleMatchesException - 
    // Calling this method is equivalent to calling:
    //    Principal.FindByIdentityWithType(context, typeof(GroupPrincipalEx), identityType, identityValue);
    new public static GroupPrincipalEx FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
    {
        // Passing typeof(GroupPrincipalEx) makes the search build the extended type, which is what
        // makes this cast succeed and exposes EmailAddress and Notes.
        return (GroupPrincipalEx)Principal.FindByIdentityWithType(context, typeof(GroupPrincipalEx), identityType, identityValue);
    }

    // This method performs the findByIdentity operation over the GroupPrincipalEx.
    // @context (IN) - The PrincipalContext object representing the connection to the AD DS box.
    // @identityValue (IN) - the value of the security principal's identity attribute
    // The method returns a GroupPrincipalEx object, or null (Nothing in VB) if no matching
    // security principal is found. 
    // Throws:
    // ArgumentException - if identityValue or identityType are not valid or not supported.
    // MultipleMatchesException - 
    // Calling this method is equivalent to calling:
    // Principal.FindByIdentityWithType(context, typeof(GroupPrincipalEx), identityValue);
    new public static GroupPrincipalEx FindByIdentity(PrincipalContext context, string identityValue)
    {
        // Hides the base overload so callers get GroupPrincipalEx without casting; the type
        // argument is what makes the cast valid.
        return (GroupPrincipalEx)Principal.FindByIdentityWithType(context, typeof(GroupPrincipalEx), identityValue);
    }
}
