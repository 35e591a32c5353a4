using System.Collections;
using System.Runtime.InteropServices;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices;

[Flags]
public enum AuthenticationTypes
{
    None = 0,
    Secure = 1,
    Encryption = 2,
    SecureSocketsLayer = 2,
    ReadonlyServer = 4,
    Anonymous = 16,
    FastBind = 32,
    Signing = 64,
    Sealing = 128,
    Delegation = 256,
    ServerBind = 512,
}

public enum SearchScope
{
    Base = 0,
    OneLevel = 1,
    Subtree = 2,
}

/// <summary>
/// A directory error: ErrorCode carries the HRESULT (or the LDAP result code), Message the server's text.
/// </summary>
public class DirectoryServicesCOMException : COMException
{
    public DirectoryServicesCOMException(int errorCode, string message) : base(message, errorCode)
    {
    }

    internal DirectoryServicesCOMException(ResultCode resultCode, string message)
        : base(message, unchecked((int)0x80072000) + (int)resultCode)
    {
        ExtendedError = (int)resultCode;
    }

    public int ExtendedError { get; }
    public string ExtendedErrorMessage => Message;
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

    public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
    {
        Path = path;
        Username = username;
        Password = password;
        AuthenticationType = authenticationType;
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
    public AuthenticationTypes AuthenticationType { get; set; }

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

    public string Name => DistinguishedName.Split(',')[0];

    public string SchemaClassName => Properties["objectClass"].Cast<object>().LastOrDefault() as string;

    public Guid Guid => Properties["objectGUID"].Value is byte[] bytes ? new Guid(bytes) : Guid.Empty;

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

    public void RefreshCache()
    {
        _properties = null;
        Load();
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
public class PropertyCollection : IEnumerable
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

    public int Count => _values.Values.Count(v => v.Count > 0);

    public ICollection PropertyNames => _values.Where(v => v.Value.Count > 0).Select(v => v.Key).ToList();

    public bool Contains(string propertyName) => _values.TryGetValue(propertyName, out var values) && values.Count > 0;

    public IEnumerator GetEnumerator() => _values.Values.Where(v => v.Count > 0).GetEnumerator();

    internal void Set(string name, object[] values) => _values[name.Split(';')[0]] = new PropertyValueCollection(name.Split(';')[0], values);

    internal List<DirectoryAttributeModification> TakeChanges() => _values.Values.SelectMany(v => v.TakeChanges()).ToList();
}

/// <summary>
/// The values of one attribute; Value, Add, Remove and Clear are written by CommitChanges, in order.
/// </summary>
public class PropertyValueCollection : IEnumerable
{
    private readonly List<object> _values;
    private readonly List<DirectoryAttributeModification> _changes = new();

    internal PropertyValueCollection(string name, object[] values)
    {
        PropertyName = name;
        _values = values.ToList();
    }

    public string PropertyName { get; }

    public int Count => _values.Count;

    public object this[int index]
    {
        get => _values[index];
        set
        {
            _values[index] = value;
            Replace();
        }
    }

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
            Replace();
        }
    }

    public int Add(object value)
    {
        _values.Add(value);
        _changes.Add(Ldap.Modification(PropertyName, DirectoryAttributeOperation.Add, new[] { value }));
        return _values.Count - 1;
    }

    public void AddRange(object[] values)
    {
        foreach (var value in values)
        {
            Add(value);
        }
    }

    public void Remove(object value)
    {
        _values.Remove(value);
        _changes.Add(Ldap.Modification(PropertyName, DirectoryAttributeOperation.Delete, new[] { value }));
    }

    public void Clear()
    {
        _values.Clear();
        Replace();
    }

    public bool Contains(object value) => _values.Contains(value);

    public IEnumerator GetEnumerator() => _values.GetEnumerator();

    private void Replace() => _changes.Add(Ldap.Modification(PropertyName, DirectoryAttributeOperation.Replace, _values));

    internal List<DirectoryAttributeModification> TakeChanges()
    {
        var changes = _changes.ToList();
        _changes.Clear();
        return changes;
    }
}
