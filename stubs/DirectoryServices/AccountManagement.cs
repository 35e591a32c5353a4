/*
 * Imitates System.DirectoryServices.AccountManagement over LDAP. A context holds the connection,
 * lookups run one filtered search, a principal caches its attributes, and edits are queued until
 * Save sends them as a single modify request.
 */
using System.Collections;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    /// <summary>
    /// Only Domain is defined here; the library also has Machine (0) and ApplicationDirectory (2).
    /// </summary>
    Domain = 1,
}

[Flags]
public enum ContextOptions
{
    /// <summary>
    /// Only three of the library's flags are defined here; SimpleBind, SecureSocketLayer and
    /// ServerBind are not.
    /// </summary>
    Negotiate = 1,
    Signing = 8,
    Sealing = 16,
}

public enum IdentityType
{
    SamAccountName = 0,
    Name = 1,
    UserPrincipalName = 2,
    DistinguishedName = 3,
    /// <summary>
    /// The library also defines Guid; here a GUID is matched only by a lookup without an identity
    /// type.
    /// </summary>
    Sid = 4,
}

public class PrincipalException : Exception
{
    public PrincipalException(string message) : base(message)
    {
    }

    public PrincipalException(string message, Exception inner) : base(message, inner)
    {
    }
}

public class PrincipalExistsException : PrincipalException
{
    public PrincipalExistsException(string message) : base(message)
    {
    }
}

public class NoMatchingPrincipalException : PrincipalException
{
    public NoMatchingPrincipalException(string message) : base(message)
    {
    }
}

public class MultipleMatchesException : PrincipalException
{
    public MultipleMatchesException(string message) : base(message)
    {
    }
}

public class PrincipalServerDownException : PrincipalException
{
    public PrincipalServerDownException(string message, Exception inner) : base(message, inner)
    {
    }
}

public class PasswordException : PrincipalException
{
    public PasswordException(string message, Exception inner) : base(message, inner)
    {
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DirectoryObjectClassAttribute : Attribute
{
    public DirectoryObjectClassAttribute(string objectClass) => ObjectClass = objectClass;

    public string ObjectClass { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DirectoryRdnPrefixAttribute : Attribute
{
    /// <summary>
    /// The prefix is dropped in this stub, whereas the library's attribute keeps it in its
    /// RdnPrefix property.
    /// </summary>
    public DirectoryRdnPrefixAttribute(string rdnPrefix)
    {
    }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class DirectoryPropertyAttribute : Attribute
{
    /// <summary>
    /// The name is dropped in this stub, whereas the library's attribute keeps it in its
    /// SchemaAttributeName property.
    /// </summary>
    public DirectoryPropertyAttribute(string schemaAttributeName)
    {
    }
}

/// <summary>
/// The domain to work in (name: the server to reach, the configured one when empty; searches start
/// at its root), and the account to bind with. Given credentials are bound at once, so bad ones
/// throw here; without them the configured identity binds on first use.
/// </summary>
public class PrincipalContext : IDisposable
{
    private LdapConnection _connection;

    public PrincipalContext(ContextType contextType) : this(contextType, null)
    {
    }

    public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null, null)
    {
    }

    public PrincipalContext(ContextType contextType, string name, string userName, string password)
        : this(contextType, name, null, userName, password)
    {
    }

    public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        : this(contextType, name, container, ContextOptions.Negotiate, userName, password)
    {
    }

    /// <summary>
    /// The app passes no container; the options are not needed over LDAPS.
    /// </summary>
    public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
    {
        // Container and options are ignored here; the library uses the container as the root of
        // its searches and the options to bind. Searches here always start at the domain root.
        ContextType = contextType;
        Name = name;
        UserName = userName;
        Password = password;
        if (!string.IsNullOrEmpty(userName))
        {
            try
            {
                _connection = Ldap.Connect(name, userName, password);
            }
            catch (Exception ex) when (ex is LdapException || ex is DirectoryServicesCOMException { ErrorCode: unchecked((int)0x8007203A) })
            {
                throw new PrincipalServerDownException("The server could not be contacted. " + ex.Message, ex);
            }
        }
    }

    public ContextType ContextType { get; }
    public string Name { get; }
    public string UserName { get; }
    internal string Password { get; }

    public string ConnectedServer => Ldap.Server(Name);

    internal LdapConnection Connection => _connection ??= Ldap.Connect(Name, UserName, Password);

    internal string SearchBase => Ldap.Root(Name).DefaultNamingContext;

    internal string PathOf(string dn) => "LDAP://" + ConnectedServer + "/" + dn.Replace("/", "\\/");

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
    }
}

/// <summary>
/// A directory object found through a context. Changes made through the properties and
/// ExtensionSet are kept until Save.
/// </summary>
public abstract class Principal : IDisposable
{
    private Dictionary<string, object[]> _attributes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object[]> _changes = new(StringComparer.OrdinalIgnoreCase);
    private DirectoryEntry _entry;

    protected Principal()
    {
    }

    protected PrincipalContext ContextRaw { get; set; }

    internal string Dn { get; set; }

    public string DistinguishedName => Dn;

    public string Name => Single("name") ?? Single("cn");

    public string DisplayName
    {
        get => Single("displayName");
        set => Set("displayName", value);
    }

    public string Description
    {
        get => Single("description");
        set => Set("description", value);
    }

    public string SamAccountName
    {
        get => Single("sAMAccountName");
        set => Set("sAMAccountName", value);
    }

    /// <summary>
    /// Null for objects without a SID, such as contacts.
    /// </summary>
    public SecurityIdentifier Sid => Get("objectSid").FirstOrDefault() is byte[] bytes ? new SecurityIdentifier(bytes, 0) : null;

    public string StructuralObjectClass => Get("objectClass").LastOrDefault() as string;

    /// <summary>
    /// The principal's own DirectoryEntry for the object, bound with the context's credentials;
    /// Dispose closes it.
    /// </summary>
    public object GetUnderlyingObject() => _entry ??= new DirectoryEntry(ContextRaw.PathOf(Dn), ContextRaw.UserName, ContextRaw.Password);

    /// <summary>
    /// Hidden by GeneralPrincipal's own.
    /// </summary>
    public static Principal FindByIdentity(PrincipalContext context, string identityValue) =>
        FindByIdentityWithType(context, typeof(GeneralObject), identityValue);

    public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        FindByIdentityWithType(context, typeof(GeneralObject), identityType, identityValue);

    protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, string identityValue) =>
        Find(context, principalType, null, identityValue);

    protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, IdentityType identityType, string identityValue) =>
        Find(context, principalType, identityType, identityValue);

    /// <summary>
    /// Direct membership, or the group is the primary group. An unknown group throws
    /// NoMatchingPrincipalException.
    /// </summary>
    public bool IsMemberOf(PrincipalContext context, IdentityType identityType, string identityValue)
    {
        var group = GroupPrincipal.FindByIdentity(context, identityType, identityValue)
            ?? throw new NoMatchingPrincipalException("No principal matching the specified parameters was found.");
        return group.Members.Contains(this);
    }

    internal bool IsMemberOfNested(GroupPrincipal group) =>
        Ldap.Search(ContextRaw.Connection, Dn, "(memberOf:" + Ldap.InChain + ":=" + Ldap.EscapeFilter(group.Dn) + ")",
            Protocols.SearchScope.Base, new[] { "distinguishedName" }, paged: false).Count > 0 || group.Members.Contains(this);

    /// <summary>
    /// The groups this object is a direct member of, and its primary group.
    /// </summary>
    public PrincipalSearchResult<Principal> GetGroups()
    {
        var groups = new List<Principal>();
        foreach (string dn in Get("memberOf"))
        {
            if (FindByIdentityWithType(ContextRaw, typeof(GroupPrincipal), IdentityType.DistinguishedName, dn) is { } group)
            {
                groups.Add(group);
            }
        }
        if (Get("primaryGroupID").FirstOrDefault() is int rid && Sid?.AccountDomainSid is { } domain
            && FindByIdentityWithType(ContextRaw, typeof(GroupPrincipal), IdentityType.Sid, domain.Value + "-" + rid) is { } primary)
        {
            groups.Add(primary);
        }
        return new PrincipalSearchResult<Principal>(groups);
    }

    public void Save() => Save(ContextRaw);

    /// <summary>
    /// Writes the changes of an object found in the directory.
    /// </summary>
    public virtual void Save(PrincipalContext context)
    {
        ContextRaw ??= context;
        var changes = _changes.Select(c => Ldap.Modification(c.Key, DirectoryAttributeOperation.Replace, c.Value))
            .Concat(PendingChanges()).ToList();
        if (changes.Count > 0)
        {
            // This is always a modify of Dn, and no add request is ever sent. The library's Save
            // instead creates a principal that is not yet in the store, such as one made with new
            // GroupPrincipal(context, name).
            Ldap.Send(context.Connection, new ModifyRequest(Dn, changes.ToArray()));
        }
        _changes.Clear();
        Reload();
    }

    public void Dispose()
    {
        _entry?.Dispose();
        _entry = null;
    }

    protected object[] ExtensionGet(string attribute) => Get(attribute);

    protected void ExtensionSet(string attribute, object value)
    {
        object[] values = value switch
        {
            null => Array.Empty<object>(),
            object[] array => array,
            _ => new[] { value },
        };
        _changes[attribute] = values;
        _attributes[attribute] = values;
    }

    internal virtual IEnumerable<DirectoryAttributeModification> PendingChanges() => Enumerable.Empty<DirectoryAttributeModification>();

    internal object[] Get(string attribute) => _attributes.TryGetValue(attribute, out var values) ? values : Array.Empty<object>();

    internal string Single(string attribute) => Get(attribute).FirstOrDefault() as string;

    internal void Set(string attribute, object value) => ExtensionSet(attribute, value is string s && s.Length == 0 ? null : value);

    internal void Reload()
    {
        var entry = Ldap.Search(ContextRaw.Connection, Dn, "(objectClass=*)", Protocols.SearchScope.Base, null, paged: false).Single();
        Load(entry);
    }

    private void Load(SearchResultEntry entry)
    {
        Dn = entry.DistinguishedName;
        _attributes = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        foreach (DirectoryAttribute attribute in entry.Attributes.Values)
        {
            _attributes[attribute.Name] = Ldap.Values(attribute);
        }
    }

    private static string ObjectClass(Type type) =>
        type.GetCustomAttributes<DirectoryObjectClassAttribute>(true).FirstOrDefault()?.ObjectClass
        ?? (typeof(UserPrincipal).IsAssignableFrom(type) ? "user"
            : typeof(GroupPrincipal).IsAssignableFrom(type) ? "group"
            : typeof(ComputerPrincipal).IsAssignableFrom(type) ? "computer"
            : "*");

    private static string ClassFilter(Type type)
    {
        var objectClass = ObjectClass(type);
        return objectClass == "user" ? "(&(objectClass=user)(!(objectClass=computer)))" : "(objectClass=" + objectClass + ")";
    }

    /// <summary>
    /// Without an identity type the value is tried as sAMAccountName, userPrincipalName,
    /// distinguishedName, SID, GUID and name; two hits throw MultipleMatchesException. A
    /// distinguished name is searched for too, so one that is unknown or malformed finds nothing.
    /// </summary>
    private static Principal Find(PrincipalContext context, Type type, IdentityType? identityType, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("The identity value is empty.", nameof(value));
        }
        string sam = value.Contains('\\') ? value[(value.IndexOf('\\') + 1)..] : value;
        string identity;
        switch (identityType)
        {
            case IdentityType.SamAccountName:
                identity = "(sAMAccountName=" + Ldap.EscapeFilter(sam) + ")";
                break;
            case IdentityType.Name:
                identity = "(name=" + Ldap.EscapeFilter(value) + ")";
                break;
            case IdentityType.UserPrincipalName:
                identity = "(userPrincipalName=" + Ldap.EscapeFilter(value) + ")";
                break;
            case IdentityType.DistinguishedName:
                identity = "(distinguishedName=" + Ldap.EscapeFilter(value) + ")";
                break;
            case IdentityType.Sid:
                identity = "(objectSid=" + Ldap.EscapeBinary(new SecurityIdentifier(value).ToBytes()) + ")";
                break;
            default:
                var any = new StringBuilder("(|");
                any.Append("(sAMAccountName=").Append(Ldap.EscapeFilter(sam)).Append(')');
                any.Append("(userPrincipalName=").Append(Ldap.EscapeFilter(value)).Append(')');
                any.Append("(name=").Append(Ldap.EscapeFilter(value)).Append(')');
                if (value.Contains('='))
                {
                    any.Append("(distinguishedName=").Append(Ldap.EscapeFilter(value)).Append(')');
                }
                if (value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                {
                    any.Append("(objectSid=").Append(Ldap.EscapeBinary(new SecurityIdentifier(value).ToBytes())).Append(')');
                }
                if (System.Guid.TryParse(value, out var guid))
                {
                    any.Append("(objectGUID=").Append(Ldap.EscapeBinary(guid.ToByteArray())).Append(')');
                }
                identity = any.Append(')').ToString();
                break;
        }

        var hits = Ldap.Search(context.Connection, context.SearchBase, "(&" + ClassFilter(type) + identity + ")",
            Protocols.SearchScope.Subtree, null, paged: false);
        if (hits.Count > 1)
        {
            throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
        }
        if (hits.Count == 0)
        {
            return null;
        }
        // The instance has the requested type, so Principal.FindByIdentity gives a GeneralObject
        // even for a user or group, where the library returns a UserPrincipal or GroupPrincipal.
        var principal = (Principal)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new object[] { context }, null);
        principal.Load(hits[0]);
        return principal;
    }

    /// <summary>
    /// What Principal.FindByIdentity returns: any kind of object.
    /// </summary>
    private sealed class GeneralObject : Principal
    {
        public GeneralObject(PrincipalContext context) => ContextRaw = context;
    }
}

/// <summary>
/// The results, read in full when the search ran; there is no open search to release on Dispose.
/// </summary>
public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
{
    private readonly List<T> _items;

    internal PrincipalSearchResult(List<T> items) => _items = items;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public class UserPrincipal : Principal
{
    public UserPrincipal(PrincipalContext context)
    {
        ContextRaw = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// False when userAccountControl has ACCOUNTDISABLE (2); null for an object not saved yet.
    /// </summary>
    public bool? Enabled
    {
        get => Get("userAccountControl").FirstOrDefault() is int flags ? (flags & 2) == 0 : null;
        set
        {
            int flags = Get("userAccountControl").FirstOrDefault() is int current ? current : 512;
            Set("userAccountControl", value == false ? flags | 2 : flags & ~2);
        }
    }

    public string GivenName
    {
        get => Single("givenName");
        set => Set("givenName", value);
    }

    public string Surname
    {
        get => Single("sn");
        set => Set("sn", value);
    }

    public string EmailAddress
    {
        get => Single("mail");
        set => Set("mail", value);
    }

    public string VoiceTelephoneNumber
    {
        get => Single("telephoneNumber");
        set => Set("telephoneNumber", value);
    }

    public string EmployeeId
    {
        get => Single("employeeID");
        set => Set("employeeID", value);
    }

    public static new UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
        (UserPrincipal)FindByIdentityWithType(context, typeof(UserPrincipal), identityValue);

    public static new UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        (UserPrincipal)FindByIdentityWithType(context, typeof(UserPrincipal), identityType, identityValue);

    /// <summary>
    /// Changes the password as the user, over the encrypted connection: a wrong old password throws
    /// UnauthorizedAccessException, a new one that the policy refuses throws PasswordException.
    /// </summary>
    public void ChangePassword(string oldPassword, string newPassword)
    {
        static byte[] Quoted(string password) => Encoding.Unicode.GetBytes("\"" + password + "\"");
        try
        {
            ContextRaw.Connection.SendRequest(new ModifyRequest(Dn,
                Ldap.Modification("unicodePwd", DirectoryAttributeOperation.Delete, new object[] { Quoted(oldPassword) }),
                Ldap.Modification("unicodePwd", DirectoryAttributeOperation.Add, new object[] { Quoted(newPassword) })));
        }
        catch (DirectoryOperationException ex)
        {
            var message = ex.Response.ErrorMessage ?? ex.Message;
            if (message.Contains("00000056"))
            {
                throw new UnauthorizedAccessException("The specified network password is not correct.", ex);
            }
            throw new PasswordException("The password does not meet the password policy requirements. " + message, ex);
        }
    }
}

public class ComputerPrincipal : Principal
{
    public ComputerPrincipal(PrincipalContext context)
    {
        ContextRaw = context ?? throw new ArgumentNullException(nameof(context));
    }

    public static new ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        (ComputerPrincipal)FindByIdentityWithType(context, typeof(ComputerPrincipal), identityType, identityValue);
}

public class GroupPrincipal : Principal
{
    private PrincipalCollection _members;

    public GroupPrincipal(PrincipalContext context)
    {
        ContextRaw = context ?? throw new ArgumentNullException(nameof(context));
    }

    public GroupPrincipal(PrincipalContext context, string samAccountName) : this(context)
    {
        SamAccountName = samAccountName;
    }

    public PrincipalCollection Members => _members ??= new PrincipalCollection(this);

    public static new GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
        (GroupPrincipal)FindByIdentityWithType(context, typeof(GroupPrincipal), identityValue);

    public static new GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        (GroupPrincipal)FindByIdentityWithType(context, typeof(GroupPrincipal), identityType, identityValue);

    public override void Save(PrincipalContext context)
    {
        base.Save(context);
        _members = null;
    }

    internal override IEnumerable<DirectoryAttributeModification> PendingChanges() => _members?.TakeChanges() ?? Enumerable.Empty<DirectoryAttributeModification>();

    /// <summary>
    /// The group's direct members' DNs, read with ranged retrieval.
    /// </summary>
    internal List<string> MemberDns()
    {
        var dns = new List<string>();
        if (Dn == null)
        {
            return dns;
        }
        int start = 0;
        while (true)
        {
            var entry = Ldap.Search(ContextRaw.Connection, Dn, "(objectClass=*)", Protocols.SearchScope.Base,
                new[] { "member;range=" + start + "-*" }, paged: false).Single();
            var attribute = entry.Attributes.Values.Cast<DirectoryAttribute>()
                .FirstOrDefault(a => a.Name.StartsWith("member", StringComparison.OrdinalIgnoreCase));
            if (attribute == null)
            {
                return dns;
            }
            dns.AddRange(attribute.GetValues(typeof(string)).Cast<string>());
            if (attribute.Name.EndsWith("-*") || !attribute.Name.Contains(";range=", StringComparison.OrdinalIgnoreCase))
            {
                return dns;
            }
            start = dns.Count;
        }
    }

    internal int Rid => Sid == null ? -1 : int.Parse(Sid.Value.Split('-').Last());
}

/// <summary>
/// A group's members; additions and removals are written by the group's Save.
/// </summary>
public class PrincipalCollection
{
    private readonly GroupPrincipal _group;
    private readonly List<string> _added = new();
    private readonly List<string> _removed = new();

    internal PrincipalCollection(GroupPrincipal group) => _group = group;

    public void Add(PrincipalContext context, IdentityType identityType, string identityValue)
    {
        var principal = Principal.FindByIdentity(context, identityType, identityValue)
            ?? throw new NoMatchingPrincipalException("No principal matching the specified parameters was found.");
        Add(principal);
    }

    /// <summary>
    /// A principal that is already a member throws PrincipalExistsException.
    /// </summary>
    public void Add(Principal principal)
    {
        if (Contains(principal))
        {
            throw new PrincipalExistsException("The principal already occurs in the store.");
        }
        _removed.RemoveAll(dn => dn.Equals(principal.Dn, StringComparison.OrdinalIgnoreCase));
        _added.Add(principal.Dn);
    }

    /// <summary>
    /// A member through its primary group can't be removed here: InvalidOperationException.
    /// </summary>
    public bool Remove(Principal principal)
    {
        if (IsPrimaryGroupOf(principal))
        {
            throw new InvalidOperationException("The member is a member of this group through its primary group and can't be removed this way.");
        }
        if (!Contains(principal))
        {
            return false;
        }
        _added.RemoveAll(dn => dn.Equals(principal.Dn, StringComparison.OrdinalIgnoreCase));
        _removed.Add(principal.Dn);
        return true;
    }

    public bool Contains(Principal principal) =>
        _added.Contains(principal.Dn, StringComparer.OrdinalIgnoreCase)
        || (!_removed.Contains(principal.Dn, StringComparer.OrdinalIgnoreCase)
            && (_group.MemberDns().Contains(principal.Dn, StringComparer.OrdinalIgnoreCase) || IsPrimaryGroupOf(principal)));

    private bool IsPrimaryGroupOf(Principal principal) =>
        principal.Get("primaryGroupID").FirstOrDefault() is int rid && rid == _group.Rid
        && principal.Sid?.AccountDomainSid?.Value == _group.Sid?.AccountDomainSid?.Value;

    internal IEnumerable<DirectoryAttributeModification> TakeChanges()
    {
        var changes = new List<DirectoryAttributeModification>();
        if (_added.Count > 0)
        {
            changes.Add(Ldap.Modification("member", DirectoryAttributeOperation.Add, _added.Cast<object>()));
        }
        if (_removed.Count > 0)
        {
            changes.Add(Ldap.Modification("member", DirectoryAttributeOperation.Delete, _removed.Cast<object>()));
        }
        _added.Clear();
        _removed.Clear();
        return changes;
    }
}
