namespace ADGroupManagerWeb.Helpers;

public static class ConfigurationHelper
{
    /// <summary>
    /// "key=value" pairs of a configuration section, for a debug log line; empty for no section.
    /// </summary>
    public static string GetAllConfigurationValues(IConfiguration section)
    {
        if (section == null)
        {
            return string.Empty;
        }
        return string.Join("; ", section.AsEnumerable().Where(p => p.Value != null).Select(p => p.Key + "=" + p.Value));
    }
}
