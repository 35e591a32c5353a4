/*
 * Provides directory entries over an LDAPS connection. A path is parsed into a server and a DN,
 * and attributes are read by a base-scope search on first use and cached. Value, Add and Remove
 * record modifications, which CommitChanges sends as one ModifyRequest before dropping the cache.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices;

/// <summary>
/// Only Secure is defined here, while the library's enum has many more flags, such as None and
/// SecureSocketsLayer.
/// </summary>
[Flags]
public enum AuthenticationTypes
{
    Secure = 1,
}

/// <summary>
/// OneLevel (1) is missing here, unlike the library's enum, so no one-level scope can be chosen.
/// </summary>
public enum SearchScope
{
    Base = 0,
    Subtree = 2,
}

/// <summary>
/// A directory error: ErrorCode carries the HRESULT, Message the server's text. An LDAP result
/// code becomes the HRESULT that ADSI gives it: 0x8007 and the Win32 error the code stands for.
/// </summary>
public class DirectoryServicesCOMException : COMException
{
    private static readonly Dictionary<ResultCode, int> Win32Errors = new()
    {
        [ResultCode.OperationsError] = 0x2020, [ResultCode.NoSuchAttribute] = 0x200A,
        [ResultCode.UndefinedAttributeType] = 0x200C, [ResultCode.ConstraintViolation] = 0x202F,
        [ResultCode.AttributeOrValueExists] = 0x200D, [ResultCode.InvalidAttributeSyntax] = 0x200B,
        [ResultCode.NoSuchObject] = 0x2030, [ResultCode.InvalidDNSyntax] = 0x2032,
        [ResultCode.InsufficientAccessRights] = 0x2098, [ResultCode.Busy] = 0x200E, [ResultCode.Unavailable] = 0x200F,
        [ResultCode.UnwillingToPerform] = 0x2035, [ResultCode.NamingViolation] = 0x2037,
        [ResultCode.ObjectClassViolation] = 0x2014, [ResultCode.EntryAlreadyExists] = 0x1392,
    };

    public DirectoryServicesCOMException(int errorCode, string message) : base(message, errorCode)
    {
    }

    internal DirectoryServicesCOMException(ResultCode resultCode, string message)
        : base(message, unchecked((int)0x80070000) | Win32Errors.GetValueOrDefault(resultCode, 0x2095))
    {
    }
}

/// <summary>
/// One directory object, named by an ADSI path: LDAP://host, LDAP://host/DN, LDAP://host:port/DN or
/// LDAP://DN ("/" inside the DN escaped as "\/"). Its attributes load on first use; changes are
/// kept until CommitChanges.
/// </summary>
public class DirectoryEntry : IDisposable
{
    private string _path;
    private LdapConnection _connection;
    private PropertyCollection _properties;

    public DirectoryEntry(string path) : this(path, null, null)
    {
    }

    public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure)
    {
    }

    /// <summary>
    /// The authentication type is not needed over LDAPS.
    /// </summary>
    public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
    {
        // authenticationType is ignored here, whereas the library keeps it in the
        // AuthenticationType property.
        Path = path;
        Username = username;
        Password = password;
    }

    internal string Server { get; private set; }
    internal string Dn { get; private set; }

    public string Path
    {
        get => _path;
        set
        {
            _path = value;
            Parse(value);
            Close();
            _properties = null;
        }
    }

    public string Username { get; set; }
    public string Password { get; set; }

    internal LdapConnection Connection => _connection ??= Ldap.Connect(Server, Username, Password);

    internal string DistinguishedName => Dn ??= Ldap.Root(Server).DefaultNamingContext;

    /// <summary>
    /// Reading it binds and loads the object, so a bad path or bad credentials fail here.
    /// </summary>
    public object NativeObject
    {
        get
        {
            Load();
            // Returns this entry itself, unlike the library, which returns the underlying ADSI COM
            // object.
            return this;
        }
    }

    public PropertyCollection Properties
    {
        get
        {
            Load();
            return _properties;
        }
    }

    public string SchemaClassName => Properties["objectClass"].Cast<object>().LastOrDefault() as string;

    public ActiveDirectorySecurity ObjectSecurity
    {
        get
        {
            var entry = Ldap.Search(Connection, DistinguishedName, "(objectClass=*)", Protocols.SearchScope.Base,
                new[] { "nTSecurityDescriptor" }, paged: false).Single();
            var sd = entry.Attributes.Contains("nTSecurityDescriptor")
                ? (byte[])entry.Attributes["nTSecurityDescriptor"].GetValues(typeof(byte[]))[0]
                : Array.Empty<byte>();
            return new ActiveDirectorySecurity(sd, Connection, Server);
        }
    }

    /// <summary>
    /// Loads the named attributes, constructed ones (msDS-ResultantPSO, nTSecurityDescriptor) included.
    /// </summary>
    public void RefreshCache(string[] propertyNames)
    {
        Load();
        var entry = Read(propertyNames);
        foreach (var name in propertyNames)
        {
            _properties.Set(name, entry.Attributes.Contains(name) ? Ldap.Values(entry.Attributes[name]) : Array.Empty<object>());
        }
    }

    public void CommitChanges()
    {
        if (_properties == null)
        {
            return;
        }
        var changes = _properties.TakeChanges();
        if (changes.Count > 0)
        {
            Ldap.Send(Connection, new ModifyRequest(DistinguishedName, changes.ToArray()));
            _properties = null;
        }
    }

    public void Close()
    {
        _connection?.Dispose();
        _connection = null;
    }

    public void Dispose() => Close();

    private void Load()
    {
        if (_properties == null)
        {
            var entry = Read(null);
            _properties = new PropertyCollection();
            foreach (DirectoryAttribute attribute in entry.Attributes.Values)
            {
                _properties.Set(attribute.Name, Ldap.Values(attribute));
            }
        }
    }

    private SearchResultEntry Read(string[] attributes)
    {
        try
        {
            return Ldap.Search(Connection, DistinguishedName, "(objectClass=*)", Protocols.SearchScope.Base, attributes, paged: false).Single();
        }
        catch (DirectoryOperationException ex)
        {
            throw new DirectoryServicesCOMException(ex.Response.ResultCode, ex.Response.ResultCode == ResultCode.NoSuchObject
                ? "There is no such object on the server."
                : ex.Message);
        }
    }

    private void Parse(string path)
    {
        var rest = path ?? "";
        foreach (var scheme in new[] { "LDAP://", "GC://" })
        {
            if (rest.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                rest = rest[scheme.Length..];
            }
        }
        int slash = -1;
        for (int i = 0; i < rest.Length; i++)
        {
            if (rest[i] == '/' && (i == 0 || rest[i - 1] != '\\'))
            {
                slash = i;
                break;
            }
        }
        string host = slash < 0 ? rest : rest[..slash];
        string dn = slash < 0 ? null : rest[(slash + 1)..];
        if (slash < 0 && host.Contains('='))
        {
            dn = host;
            host = null;
        }
        Server = string.IsNullOrEmpty(host) ? null : host.Split(':')[0];
        Dn = string.IsNullOrEmpty(dn) ? null : dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase) ? "" : dn.Replace("\\/", "/");
    }
}

/// <summary>
/// The attributes of an entry by name, case-insensitively; a missing name gives an empty collection.
/// </summary>
public class PropertyCollection
{
    private readonly Dictionary<string, PropertyValueCollection> _values = new(StringComparer.OrdinalIgnoreCase);

    public PropertyValueCollection this[string propertyName]
    {
        get
        {
            if (!_values.TryGetValue(propertyName, out var values))
            {
                values = new PropertyValueCollection(propertyName, Array.Empty<object>());
                _values[propertyName] = values;
            }
            return values;
        }
    }

    public bool Contains(string propertyName) => _values.TryGetValue(propertyName, out var values) && values.Count > 0;

    internal void Set(string name, object[] values) => _values[name.Split(';')[0]] = new PropertyValueCollection(name.Split(';')[0], values);

    internal List<DirectoryAttributeModification> TakeChanges() => _values.Values.SelectMany(v => v.TakeChanges()).ToList();
}

/// <summary>
/// The values of one attribute; Value, Add and Remove are written by CommitChanges, in order.
/// </summary>
public class PropertyValueCollection : IEnumerable
{
    private readonly string _name;
    private readonly List<object> _values;
    private readonly List<DirectoryAttributeModification> _changes = new();

    internal PropertyValueCollection(string name, object[] values)
    {
        _name = name;
        _values = values.ToList();
    }

    public int Count => _values.Count;

    public object this[int index] => _values[index];

    /// <summary>
    /// Null with no value, the value itself with one, an array with several. Setting null clears
    /// the attribute; setting an array writes all its values.
    /// </summary>
    public object Value
    {
        get => _values.Count switch { 0 => null, 1 => _values[0], _ => _values.ToArray() };
        set
        {
            _values.Clear();
            if (value is Array array && value is not byte[])
            {
                _values.AddRange(array.Cast<object>());
            }
            else if (value != null)
            {
                _values.Add(value);
            }
            _changes.Add(Ldap.Modification(_name, DirectoryAttributeOperation.Replace, _values));
        }
    }

    public int Add(object value)
    {
        _values.Add(value);
        _changes.Add(Ldap.Modification(_name, DirectoryAttributeOperation.Add, new[] { value }));
        return _values.Count - 1;
    }

    public void Remove(object value)
    {
        _values.Remove(value);
        _changes.Add(Ldap.Modification(_name, DirectoryAttributeOperation.Delete, new[] { value }));
    }

    public bool Contains(object value) => _values.Contains(value);

    public IEnumerator GetEnumerator() => _values.GetEnumerator();

    internal List<DirectoryAttributeModification> TakeChanges()
    {
        var changes = _changes.ToList();
        _changes.Clear();
        return changes;
    }
}
