using System.Text.Json.Serialization;

namespace Syncfusion.EJ2.Base;

/// <summary>
/// The query a grid's data manager sends; the actions that take it read the query string instead.
/// </summary>
public class DataManagerRequest
{
}

/// <summary>
/// A grid row posted for editing, as { "value": row }.
/// </summary>
public class CRUDModel<T>
{
    [JsonPropertyName("value")]
    public T Value { get; set; }
}
