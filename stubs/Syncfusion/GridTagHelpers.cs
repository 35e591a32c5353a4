using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Syncfusion.EJ2.Grids;

/// <summary>
/// &lt;ejs-grid&gt;: a div and the script that creates the client grid on it, with the element's
/// attributes and its child elements as the grid's options. Attribute names are the client's option
/// names; "true"/"false" and numbers are typed, an attribute that names an event is a function name.
/// </summary>
[HtmlTargetElement("ejs-grid")]
public class GridTagHelper : TagHelper
{
    internal const string OptionsKey = "ejs-grid-options";

    /// <summary>
    /// Bound, so that a list given in Razor reaches the options as a list, not as its text.
    /// </summary>
    public object Toolbar { get; set; }

    private static readonly HashSet<string> Events = new(StringComparer.OrdinalIgnoreCase)
    {
        "actionBegin", "actionComplete", "actionFailure", "beforeDataBound", "created", "dataBound", "load",
        "queryCellInfo", "rowDataBound", "rowSelected", "rowDeselected", "rowSelecting", "recordClick",
        "recordDoubleClick", "toolbarClick", "checkBoxChange", "beforeOpenColumnChooser", "excelExportComplete",
        "pdfExportComplete", "columnMenuClick", "contextMenuClick",
    };

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        var grid = new GridOptions();
        context.Items[OptionsKey] = grid;
        await output.GetChildContentAsync();

        string id = context.AllAttributes.TryGetAttribute("id", out var idAttribute) ? Text(idAttribute.Value) : context.UniqueId;
        var options = Options(context.AllAttributes, "id");
        var handlers = context.AllAttributes.Where(a => Events.Contains(a.Name)).ToDictionary(a => a.Name, a => Text(a.Value));
        handlers.Keys.ToList().ForEach(e => options.Remove(e));
        foreach (var (name, value) in grid.Children)
        {
            options[name] = value;
        }
        if (grid.Columns.Count > 0)
        {
            options["columns"] = grid.Columns;
        }

        var js = new System.Text.StringBuilder();
        js.Append("<script>(function () { var create = function () {")
          .Append(" ej.grids.Grid.Inject(ej.grids.Page, ej.grids.Sort, ej.grids.Filter, ej.grids.Toolbar, ej.grids.ExcelExport, ej.grids.PdfExport, ej.grids.ColumnChooser, ej.grids.Resize);")
          .Append(" var o = ").Append(Json(options)).Append(';');
        if (grid.DataManager != null)
        {
            var adaptor = grid.DataManager.TryGetValue("adaptor", out var a) ? (string)a : "UrlAdaptor";
            grid.DataManager.Remove("adaptor");
            // The app answers with { items, count } or { result, count }, in camelCase; each adaptor
            // of the client reads its own shape (WebApiAdaptor: Items/Count, ODataV4Adaptor:
            // value/@odata.count, UrlAdaptor: result/count), so the answer is put in that shape.
            js.Append(" var kind = ").Append(Json(adaptor)).Append(";")
              .Append(" var Adaptor = class extends ej.data[kind] { processResponse(d) {")
              .Append(" if (d && d.Items === undefined && d.value === undefined && (d.items !== undefined || d.result !== undefined)) {")
              .Append(" var rows = d.items !== undefined ? d.items : d.result;")
              .Append(" d = kind === 'ODataV4Adaptor' ? { value: rows, '@odata.count': d.count } : kind === 'UrlAdaptor' ? { result: rows, count: d.count } : { Items: rows, Count: d.count }; }")
              .Append(" return super.processResponse(d, ...Array.prototype.slice.call(arguments, 1)); } };");
            js.Append(" var dm = ").Append(Json(grid.DataManager)).Append("; dm.adaptor = new Adaptor(); o.dataSource = new ej.data.DataManager(dm);");
        }
        foreach (var (name, handler) in handlers)
        {
            js.Append(" o.").Append(name).Append(" = function (args) { return window[").Append(Json(handler)).Append("].call(this, args); };");
        }
        js.Append(" new ej.grids.Grid(o).appendTo(document.getElementById(").Append(Json(id)).Append(")); };")
          .Append(" if (document.readyState === 'complete') { create(); } else { window.addEventListener('load', create); } })();</script>");

        output.TagName = "div";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.Clear();
        output.Attributes.SetAttribute("id", id);
        output.Content.Clear();
        output.PostElement.AppendHtml(js.ToString());
    }

    internal static Dictionary<string, object> Options(ReadOnlyTagHelperAttributeList attributes, params string[] skip)
    {
        var options = new Dictionary<string, object>();
        foreach (var attribute in attributes)
        {
            if (!skip.Contains(attribute.Name, StringComparer.OrdinalIgnoreCase))
            {
                options[attribute.Name] = Typed(attribute.Name, attribute.Value);
            }
        }
        return options;
    }

    /// <summary>
    /// Razor writes a true boolean attribute as its own name.
    /// </summary>
    private static object Typed(string name, object value)
    {
        if (value is string or IHtmlContent)
        {
            var text = Text(value);
            if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (bool.TryParse(text, out var b))
            {
                return b;
            }
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            {
                return d;
            }
            return text;
        }
        return value;
    }

    private static string Text(object value)
    {
        if (value is IHtmlContent html)
        {
            using var writer = new StringWriter();
            html.WriteTo(writer, HtmlEncoder.Default);
            return System.Net.WebUtility.HtmlDecode(writer.ToString());
        }
        return value?.ToString();
    }

    private static string Json(object value) =>
        JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default });

    internal sealed class GridOptions
    {
        public Dictionary<string, object> Children { get; } = new();
        public List<Dictionary<string, object>> Columns { get; } = new();
        public Dictionary<string, object> DataManager { get; set; }
    }

    internal static GridOptions Of(TagHelperContext context) => (GridOptions)context.Items[OptionsKey];
}

/// <summary>
/// &lt;e-grid-pagesettings&gt;: the grid's pageSettings.
/// </summary>
[HtmlTargetElement("e-grid-pagesettings", ParentTag = "ejs-grid")]
public class GridPageSettingsTagHelper : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        GridTagHelper.Of(context).Children["pageSettings"] = GridTagHelper.Options(context.AllAttributes);
        output.SuppressOutput();
    }
}

/// <summary>
/// &lt;e-grid-filtersettings&gt;: the grid's filterSettings.
/// </summary>
[HtmlTargetElement("e-grid-filtersettings", ParentTag = "ejs-grid")]
public class GridFilterSettingsTagHelper : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        GridTagHelper.Of(context).Children["filterSettings"] = GridTagHelper.Options(context.AllAttributes);
        output.SuppressOutput();
    }
}

/// <summary>
/// &lt;e-data-manager&gt;: the grid's remote data source (url, adaptor and the other data manager options).
/// </summary>
[HtmlTargetElement("e-data-manager", ParentTag = "ejs-grid")]
public class DataManagerTagHelper : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        GridTagHelper.Of(context).DataManager = GridTagHelper.Options(context.AllAttributes);
        output.SuppressOutput();
    }
}

/// <summary>
/// &lt;e-grid-columns&gt;: holds the columns.
/// </summary>
[HtmlTargetElement("e-grid-columns", ParentTag = "ejs-grid")]
public class GridColumnsTagHelper : TagHelper
{
    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        await output.GetChildContentAsync();
        output.SuppressOutput();
    }
}

/// <summary>
/// &lt;e-grid-column&gt;: one column, its attributes as the column's options.
/// </summary>
[HtmlTargetElement("e-grid-column", ParentTag = "e-grid-columns")]
public class GridColumnTagHelper : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        GridTagHelper.Of(context).Columns.Add(GridTagHelper.Options(context.AllAttributes));
        output.SuppressOutput();
    }
}
