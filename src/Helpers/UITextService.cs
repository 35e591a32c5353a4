using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// The UI texts of the UITranslations table: the custom text where one is set, else the default.
/// The table is read once and kept until ClearCache.
/// </summary>
public class UITextService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<UITextService> _logger;
    private volatile Dictionary<string, string> _texts;

    public UITextService(IServiceScopeFactory scopeFactory, ILogger<UITextService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns the text of the key formatted with args, or null when the key is unknown.
    /// </summary>
    public string GetText(string key, params object[] args)
    {
        if (key == null || !Texts.TryGetValue(key, out var text))
        {
            return null;
        }
        if (args == null || args.Length == 0 || text == null)
        {
            return text;
        }
        try
        {
            return string.Format(text, args);
        }
        catch (FormatException ex)
        {
            _logger.LogWarning(ex, "Text {Key} does not fit its arguments", key);
            return text;
        }
    }

    public void ClearCache()
    {
        _texts = null;
    }

    private Dictionary<string, string> Texts
    {
        get
        {
            var texts = _texts;
            if (texts == null)
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<SQLiteDBContext>();
                texts = new Dictionary<string, string>();
                foreach (UITranslation t in db.UITranslations.Where(t => t.Key != null).OrderBy(t => t.ID))
                {
                    texts[t.Key] = string.IsNullOrEmpty(t.CustomText) ? t.DefaultText : t.CustomText;
                }
                _texts = texts;
            }
            return texts;
        }
    }
}
