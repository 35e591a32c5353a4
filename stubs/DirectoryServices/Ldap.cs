/*
 * Opens SSL connections on the configured port and binds to them. Runs searches that follow paging
 * cookies until the server returns an empty one. Converts attribute values between LDAP byte
 * strings and the .NET types the entry and searcher classes hand out.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices;

/// <summary>
/// What the stand-in types share: their settings, read from the environment (ADGM_LDAP_SERVER,
/// ADGM_LDAP_PORT, and ADGM_LDAP_USER / ADGM_LDAP_PASSWORD for contexts opened without
/// credentials, which on Windows the machine gives), the LDAPS connection with a simple bind,
/// paged searches, and the typing of attribute values.
/// </summary>
internal static class Ldap
{
    internal const string InChain = "1.2.840.113556.1.4.1941";

    internal static string DefaultServer => Environment.GetEnvironmentVariable("ADGM_LDAP_SERVER") is { Length: > 0 } s ? s : "localhost";
    internal static int Port => int.TryParse(Environment.GetEnvironmentVariable("ADGM_LDAP_PORT"), out var p) ? p : 636;
    internal static string DefaultUser => Environment.GetEnvironmentVariable("ADGM_LDAP_USER");
    internal static string DefaultPassword => Environment.GetEnvironmentVariable("ADGM_LDAP_PASSWORD");

    internal sealed class RootDse
    {
        public string DefaultNamingContext;
        public string ConfigurationNamingContext;
        public string NetBiosName;
        public string DnsDomain => DnToDns(DefaultNamingContext);
    }

    private static readonly ConcurrentDictionary<string, RootDse> Roots = new(StringComparer.OrdinalIgnoreCase);

    internal static string Server(string server) => string.IsNullOrEmpty(server) ? DefaultServer : server;

    private static LdapConnection Open(string server)
    {
        var connection = new LdapConnection(new LdapDirectoryIdentifier(Server(server), Port));
        connection.SessionOptions.ProtocolVersion = 3;
        connection.SessionOptions.SecureSocketLayer = true;
        // Referrals are never chased, whereas DirectorySearcher chases external referrals by
        // default.
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        return connection;
    }

    /// <summary>
    /// The server's rootDSE, read anonymously once per server name.
    /// </summary>
    internal static RootDse Root(string server) => Roots.GetOrAdd(Server(server), name =>
    {
        using var connection = Open(name);
        connection.AuthType = AuthType.Anonymous;
        var entry = Search(connection, "", "(objectClass=*)", Protocols.SearchScope.Base,
            new[] { "defaultNamingContext", "configurationNamingContext" }, paged: false).Single();
        return new RootDse
        {
            DefaultNamingContext = First(entry, "defaultNamingContext"),
            ConfigurationNamingContext = First(entry, "configurationNamingContext"),
        };
    });

    /// <summary>
    /// Binds with the given account, or with the configured one when none is given. A bare user
    /// name is qualified with the domain, as Windows does.
    /// </summary>
    internal static LdapConnection Connect(string server, string user, string password)
    {
        if (string.IsNullOrEmpty(user))
        {
            user = DefaultUser;
            password = DefaultPassword;
        }
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            throw new DirectoryServicesCOMException(unchecked((int)0x8007052E), "The user name or password is incorrect.");
        }
        var bindName = user.Contains('@') || user.Contains('\\') || user.Contains('=') ? user : user + "@" + Root(server).DnsDomain;
        var connection = Open(server);
        connection.AuthType = AuthType.Basic;
        connection.Credential = new NetworkCredential(bindName, password);
        try
        {
            connection.Bind();
        }
        catch (LdapException ex)
        {
            connection.Dispose();
            throw ex.ErrorCode == 49
                ? new DirectoryServicesCOMException(unchecked((int)0x8007052E), "The user name or password is incorrect. " + ex.ServerErrorMessage)
                : new DirectoryServicesCOMException(unchecked((int)0x8007203A), "The server is not operational. " + ex.Message);
        }
        return connection;
    }

    /// <summary>
    /// A search, paged unless told otherwise; nTSecurityDescriptor is asked for without the SACL so
    /// that accounts other than administrators can read it.
    /// </summary>
    internal static List<SearchResultEntry> Search(LdapConnection connection, string baseDn, string filter,
        Protocols.SearchScope scope, string[] attributes, bool paged = true, int sizeLimit = 0)
    {
        // Attribute options are case-insensitive, but Samba knows only ";range=" in lower case.
        attributes = attributes?.Select(a => System.Text.RegularExpressions.Regex.Replace(a, ";range=", ";range=",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
        var request = new SearchRequest(baseDn, filter, scope, attributes is { Length: > 0 } ? attributes : null);
        if (attributes?.Any(a => a.Equals("nTSecurityDescriptor", StringComparison.OrdinalIgnoreCase)) == true)
        {
            request.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl));
        }
        var entries = new List<SearchResultEntry>();
        if (sizeLimit > 0)
        {
            request.SizeLimit = sizeLimit;
            paged = false;
        }
        var page = new PageResultRequestControl(1000);
        if (paged)
        {
            request.Controls.Add(page);
        }
        while (true)
        {
            SearchResponse response;
            try
            {
                response = (SearchResponse)connection.SendRequest(request);
            }
            catch (DirectoryOperationException ex) when (ex.Response.ResultCode == ResultCode.SizeLimitExceeded)
            {
                response = (SearchResponse)ex.Response;
            }
            entries.AddRange(response.Entries.Cast<SearchResultEntry>());
            var next = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
            if (!paged || next == null || next.Cookie.Length == 0)
            {
                return entries;
            }
            page.Cookie = next.Cookie;
        }
    }

    internal static string First(SearchResultEntry entry, string attribute) =>
        entry.Attributes.Contains(attribute) ? (string)entry.Attributes[attribute].GetValues(typeof(string))[0] : null;

    internal static string DnToDns(string dn) =>
        string.Join(".", dn.Split(',').Where(p => p.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Trim()[3..]));

    /// <summary>
    /// The NetBIOS name of the domain, from its crossRef object.
    /// </summary>
    internal static string NetBiosName(LdapConnection connection, string server)
    {
        var root = Root(server);
        if (root.NetBiosName == null)
        {
            var entry = Search(connection, "CN=Partitions," + root.ConfigurationNamingContext,
                "(&(objectClass=crossRef)(nCName=" + EscapeFilter(root.DefaultNamingContext) + "))",
                Protocols.SearchScope.OneLevel, new[] { "nETBIOSName" }, paged: false).FirstOrDefault();
            root.NetBiosName = entry == null ? root.DnsDomain.Split('.')[0].ToUpperInvariant() : First(entry, "nETBIOSName");
        }
        return root.NetBiosName;
    }

    private static readonly Dictionary<string, string> WellKnownAccounts = new()
    {
        ["S-1-1-0"] = "Everyone",
        ["S-1-3-0"] = "CREATOR OWNER",
        ["S-1-5-7"] = @"NT AUTHORITY\ANONYMOUS LOGON",
        ["S-1-5-9"] = @"NT AUTHORITY\ENTERPRISE DOMAIN CONTROLLERS",
        ["S-1-5-10"] = @"NT AUTHORITY\SELF",
        ["S-1-5-11"] = @"NT AUTHORITY\Authenticated Users",
        ["S-1-5-18"] = @"NT AUTHORITY\SYSTEM",
    };

    /// <summary>
    /// "DOMAIN\name" of a SID, found in the directory; null when it can't be mapped.
    /// </summary>
    internal static string AccountName(LdapConnection connection, string server, SecurityIdentifier sid)
    {
        if (WellKnownAccounts.TryGetValue(sid.Value, out var known))
        {
            return known;
        }
        var entry = Search(connection, Root(server).DefaultNamingContext, "(objectSid=" + EscapeBinary(sid.ToBytes()) + ")",
            Protocols.SearchScope.Subtree, new[] { "sAMAccountName" }, paged: false).FirstOrDefault();
        var sam = entry == null ? null : First(entry, "sAMAccountName");
        if (sam == null)
        {
            return null;
        }
        return (sid.Value.StartsWith("S-1-5-32-") ? "BUILTIN" : NetBiosName(connection, server)) + "\\" + sam;
    }

    internal static string EscapeFilter(string value)
    {
        var sb = new StringBuilder();
        foreach (char c in value)
        {
            sb.Append(c switch { '\\' => @"\5c", '*' => @"\2a", '(' => @"\28", ')' => @"\29", '\0' => @"\00", _ => c.ToString() });
        }
        return sb.ToString();
    }

    internal static string EscapeBinary(byte[] bytes) => string.Concat(bytes.Select(b => "\\" + b.ToString("x2")));

    private static readonly HashSet<string> IntegerAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "groupType", "userAccountControl", "primaryGroupID", "sAMAccountType", "instanceType", "badPwdCount",
        "logonCount", "pwdProperties", "minPwdLength", "pwdHistoryLength", "lockoutThreshold", "systemFlags",
        "adminCount", "countryCode", "codePage", "msDS-MinimumPasswordLength", "msDS-PasswordHistoryLength",
        "msDS-LockoutThreshold", "msDS-PasswordSettingsPrecedence", "msDS-User-Account-Control-Computed",
    };

    private static readonly HashSet<string> LargeIntegerAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "pwdLastSet", "accountExpires", "lockoutTime", "lastLogon", "lastLogonTimestamp", "lastLogoff",
        "badPasswordTime", "maxPwdAge", "minPwdAge", "lockoutDuration", "lockOutObservationWindow", "forceLogoff",
        "uSNChanged", "uSNCreated", "creationTime", "modifiedCount", "msDS-MaximumPasswordAge",
        "msDS-MinimumPasswordAge", "msDS-LockoutDuration", "msDS-LockoutObservationWindow",
        "msDS-UserPasswordExpiryTimeComputed",
    };

    private static readonly HashSet<string> BooleanAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "msDS-PasswordComplexityEnabled", "msDS-PasswordReversibleEncryptionEnabled", "isCriticalSystemObject",
        "showInAdvancedViewOnly", "isDeleted",
    };

    private static readonly HashSet<string> BinaryAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "objectSid", "objectGUID", "nTSecurityDescriptor", "sidHistory", "thumbnailPhoto", "jpegPhoto",
        "tokenGroups", "userCertificate", "logonHours", "mS-DS-ConsistencyGuid", "msDS-GenerationId",
    };

    private static readonly HashSet<string> TimeAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "whenCreated", "whenChanged", "dSCorePropagationData",
    };

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The values of an attribute as ADSI types them: Int32, Int64, Boolean, DateTime, byte[] or string.
    /// </summary>
    internal static object[] Values(DirectoryAttribute attribute)
    {
        // Types come from the fixed name lists below, not from the schema, so an attribute missing
        // from them comes back as a string, or as byte[] when it is not valid UTF-8. Large
        // integers are longs here and in DirectoryEntry.Properties, where the library gives an
        // IADsLargeInteger COM object.
        var name = attribute.Name.Split(';')[0];
        return attribute.GetValues(typeof(byte[])).Select(v => Typed(name, (byte[])v)).ToArray();
    }

    private static object Typed(string name, byte[] bytes)
    {
        if (BinaryAttributes.Contains(name))
        {
            return bytes;
        }
        string text;
        try
        {
            text = StrictUtf8.GetString(bytes);
        }
        catch (ArgumentException)
        {
            return bytes;
        }
        if (IntegerAttributes.Contains(name) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
        {
            return i;
        }
        if (LargeIntegerAttributes.Contains(name) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
        {
            return l;
        }
        if (BooleanAttributes.Contains(name))
        {
            return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }
        if (TimeAttributes.Contains(name) && DateTime.TryParseExact(text, new[] { "yyyyMMddHHmmss.0'Z'", "yyyyMMddHHmmss'Z'" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
        {
            return t;
        }
        return text;
    }

    /// <summary>
    /// An attribute change in LDAP form; booleans, numbers and times are written as the directory
    /// spells them.
    /// </summary>
    internal static DirectoryAttributeModification Modification(string name, DirectoryAttributeOperation operation, IEnumerable<object> values)
    {
        var modification = new DirectoryAttributeModification { Name = name, Operation = operation };
        foreach (var value in values)
        {
            switch (value)
            {
                case byte[] bytes:
                    modification.Add(bytes);
                    break;
                case bool b:
                    modification.Add(b ? "TRUE" : "FALSE");
                    break;
                case DateTime d:
                    modification.Add(d.ToUniversalTime().ToString("yyyyMMddHHmmss.0'Z'", CultureInfo.InvariantCulture));
                    break;
                default:
                    modification.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }
        return modification;
    }

    /// <summary>
    /// Sends a change, turning an LDAP refusal into the exception ADSI throws.
    /// </summary>
    internal static void Send(LdapConnection connection, DirectoryRequest request)
    {
        try
        {
            connection.SendRequest(request);
        }
        catch (DirectoryOperationException ex)
        {
            throw new DirectoryServicesCOMException(ex.Response.ResultCode, ex.Response.ErrorMessage ?? ex.Message);
        }
    }
}
