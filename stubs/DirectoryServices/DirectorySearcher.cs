/*
 * Runs the search on the search root's connection and wraps each returned entry as a SearchResult,
 * with its attributes typed by Ldap.Values and an adspath added.
 */
using System.Collections;
using System.Collections.Specialized;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices;

/// <summary>
/// An LDAP search under SearchRoot (the domain root with the configured identity when none is set),
/// with the filter passed to the server as written.
/// </summary>
public class DirectorySearcher : IDisposable
{
    private string _filter = "(objectClass=*)";

    public DirectorySearcher()
    {
    }

    public DirectorySearcher(DirectoryEntry searchRoot)
    {
        SearchRoot = searchRoot;
    }

    public DirectorySearcher(DirectoryEntry searchRoot, string filter) : this(searchRoot)
    {
        Filter = filter;
    }

    public DirectoryEntry SearchRoot { get; set; }

    /// <summary>
    /// Outer parentheses are added when missing, as ADSI does.
    /// </summary>
    public string Filter
    {
        get => _filter;
        set
        {
            var filter = string.IsNullOrWhiteSpace(value) ? "(objectClass=*)" : value.Trim();
            _filter = filter.StartsWith('(') ? filter : "(" + filter + ")";
        }
    }

    public StringCollection PropertiesToLoad { get; } = new();
    public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
    /// <summary>
    /// PageSize is never read: FindAll always pages in pages of 1000 and FindOne asks for one
    /// entry, whereas the library does not page when PageSize is 0.
    /// </summary>
    public int PageSize { get; set; }
    /// <summary>
    /// CacheResults is kept but never read.
    /// </summary>
    public bool CacheResults { get; set; } = true;

    public SearchResultCollection FindAll() => Find(0);

    /// <summary>
    /// The first hit, or null when there is none.
    /// </summary>
    public SearchResult FindOne() => Find(1).FirstOrDefault();

    public void Dispose()
    {
    }

    private SearchResultCollection Find(int sizeLimit)
    {
        var root = SearchRoot ?? new DirectoryEntry(null);
        var attributes = PropertiesToLoad.Cast<string>().ToArray();
        try
        {
            var entries = Ldap.Search(root.Connection, root.DistinguishedName, Filter, (Protocols.SearchScope)SearchScope,
                attributes, sizeLimit: sizeLimit);
            return new SearchResultCollection(entries.Select(e => new SearchResult(e, root)).ToList());
        }
        catch (DirectoryOperationException ex)
        {
            throw new DirectoryServicesCOMException(ex.Response.ResultCode, ex.Response.ErrorMessage ?? ex.Message);
        }
    }
}

public class SearchResultCollection : IEnumerable<SearchResult>, IDisposable
{
    private readonly List<SearchResult> _results;

    internal SearchResultCollection(List<SearchResult> results) => _results = results;

    public int Count => _results.Count;

    public SearchResult this[int index] => _results[index];

    public IEnumerator<SearchResult> GetEnumerator() => _results.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public class SearchResult
{
    private readonly DirectoryEntry _root;

    internal SearchResult(SearchResultEntry entry, DirectoryEntry root)
    {
        _root = root;
        Path = "LDAP://" + Ldap.Server(root.Server) + "/" + entry.DistinguishedName.Replace("/", "\\/");
        Properties = new ResultPropertyCollection();
        foreach (DirectoryAttribute attribute in entry.Attributes.Values)
        {
            Properties.Set(attribute.Name, Ldap.Values(attribute));
        }
        Properties.Set("adspath", new object[] { Path });
    }

    public string Path { get; }

    public ResultPropertyCollection Properties { get; }

    public DirectoryEntry GetDirectoryEntry() => new(Path, _root.Username, _root.Password);
}

/// <summary>
/// Attribute values of a hit, by lower-case name, looked up case-insensitively; a missing name
/// gives an empty collection. A ranged attribute keeps the name the server gives it.
/// </summary>
public class ResultPropertyCollection
{
    private readonly Dictionary<string, ResultPropertyValueCollection> _values = new(StringComparer.OrdinalIgnoreCase);

    public ResultPropertyValueCollection this[string name] =>
        _values.TryGetValue(name, out var values) ? values : new ResultPropertyValueCollection(Array.Empty<object>());

    public ICollection PropertyNames => _values.Keys.ToList();

    public bool Contains(string propertyName) => _values.ContainsKey(propertyName);

    internal void Set(string name, object[] values) => _values[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);
}

public class ResultPropertyValueCollection : IEnumerable<object>
{
    private readonly object[] _values;

    internal ResultPropertyValueCollection(object[] values) => _values = values;

    public int Count => _values.Length;

    public object this[int index] => _values[index];

    public IEnumerator<object> GetEnumerator() => ((IEnumerable<object>)_values).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
