/*
 * Reads the JSON settings file at the given path and adds defaults for DebugMode, DebugPath and
 * AllowedOUs when those keys are absent. It also replaces an empty or "Anonymous" Authentication
 * value with "Basic". The file is rewritten only when something changed, after the original is
 * copied beside it with a timestamp suffix. A missing file or a document that parses to JSON null
 * returns silently. Any exception is written to the console as a warning and not rethrown, so the
 * caller carries on with the file as it was.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// Ensures appsettings.json has all required settings
/// </summary>
public static class AppSettingsMigration
{
    /// <summary>
    /// Checks and adds missing settings to appsettings.json
    /// </summary>
    public static void EnsureRequiredSettings(string appSettingsPath)
    {
        if (!File.Exists(appSettingsPath))
            return;

        try
        {
            var jsonString = File.ReadAllText(appSettingsPath);
            var jsonDoc = JsonNode.Parse(jsonString);
            
            if (jsonDoc == null)
                return;

            bool modified = false;

            // Check for DebugMode
            if (jsonDoc["DebugMode"] == null)
            {
                // Stored as the string "False", not as a JSON boolean.
                jsonDoc["DebugMode"] = "False";
                modified = true;
            }

            // Check for DebugPath
            if (jsonDoc["DebugPath"] == null)
            {
                jsonDoc["DebugPath"] = "logs";
                modified = true;
            }

            // Check for AllowedOUs
            if (jsonDoc["AllowedOUs"] == null)
            {
                jsonDoc["AllowedOUs"] = new JsonArray();
                modified = true;
            }

            // Check for Authentication setting
            var authValue = jsonDoc["Authentication"]?.GetValue<string>();
            // "anonymous" in any casing or a missing key becomes "Basic", while "Windows" is kept.
            // A non-string value makes GetValue throw, which the catch below reports.
            if (string.IsNullOrEmpty(authValue) || authValue.Equals("Anonymous", StringComparison.OrdinalIgnoreCase))
            {
                jsonDoc["Authentication"] = "Basic";
                modified = true;
            }

            if (modified)
            {
                // Backup original
                var backupPath = appSettingsPath + $".backup.{DateTime.Now:yyyyMMddHHmmss}";
                // File.Copy without overwrite throws if a backup with the same second-resolution
                // name already exists, and then the settings file is not rewritten.
                File.Copy(appSettingsPath, backupPath);
                
                // Write updated settings
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(appSettingsPath, jsonDoc.ToJsonString(options));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Warning: Failed to migrate appsettings.json: {ex.Message}");
        }
    }
}
