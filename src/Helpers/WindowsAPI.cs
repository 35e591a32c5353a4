using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Domain controller lookup. On Windows this is DsGetDcName; here the domain controller of a domain
/// is the directory server the settings name, when that server holds the domain.
/// </summary>
public static class WindowsAPI
{
    public struct DOMAIN_CONTROLLER_INFO
    {
        public string DomainControllerAddress;
        public string DomainName;
    }

    public static DOMAIN_CONTROLLER_INFO GetDomainControllerFromDomainName(string domainName, string siteName, bool forceRediscovery)
    {
        string server = new PrincipalContext(ContextType.Domain).ConnectedServer;
        using var rootDse = new DirectoryEntry("LDAP://" + server + "/RootDSE");
        var namingContext = (string)rootDse.Properties["defaultNamingContext"].Value;
        var dnsDomain = string.Join(".", namingContext.Split(',').Select(p => p.Trim()[3..]));
        if (!dnsDomain.Equals(domainName?.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("No domain controller is available for the domain " + domainName + ".");
        }
        return new DOMAIN_CONTROLLER_INFO { DomainControllerAddress = "\\\\" + server, DomainName = dnsDomain };
    }
}
