using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace ADGroupManagerWeb.Helpers;

public static class SIDHelper
{
    /// <summary>
    /// The domain (DNS name), account name and kind of a SID, looked up in the directory. Never
    /// null: an empty DomainName means the SID could not be resolved.
    /// </summary>
    public static ForeignSIDInfo LookupAccountSid(SecurityIdentifier sid, ILogger logger)
    {
        try
        {
            using var context = new PrincipalContext(ContextType.Domain);
            var principal = Principal.FindByIdentity(context, IdentityType.Sid, sid.Value);
            if (principal != null)
            {
                var domain = ADHelper.GetDomainNameFromDN(principal.DistinguishedName);
                var type = principal.StructuralObjectClass?.ToLowerInvariant() switch
                {
                    "user" => ForeignSIDInfo.SidType.User,
                    "computer" => ForeignSIDInfo.SidType.Computer,
                    "group" => ForeignSIDInfo.SidType.Group,
                    "domaindns" => ForeignSIDInfo.SidType.Domain,
                    _ => ForeignSIDInfo.SidType.Other,
                };
                return new ForeignSIDInfo(sid, domain, principal.SamAccountName ?? principal.Name, type);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SID lookup failed for " + sid);
        }
        return new ForeignSIDInfo(sid, string.Empty, string.Empty, ForeignSIDInfo.SidType.Other);
    }

    /// <summary>
    /// The SID for an LDAP filter: its bytes escaped ("\01\05..."), or its "S-1-..." form.
    /// </summary>
    public static string SIDToString(SecurityIdentifier sid, bool sddlForm)
    {
        if (sddlForm)
        {
            return sid.Value;
        }
        var bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);
        return string.Concat(bytes.Select(b => "\\" + b.ToString("x2")));
    }
}
