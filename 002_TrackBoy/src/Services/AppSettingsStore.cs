using System.IO;
using System.Text.Json;
using TrackBoy.Models;

namespace TrackBoy.Services;

/// <summary>
/// Keeps the application settings as JSON in TrackBoy/settings.json under the user's
/// application-data folder.
/// </summary>
internal static class AppSettingsStore
{
    /// <summary>
    /// A missing, unreadable or malformed file loads as new settings.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            var json = File.ReadAllText(GetSettingsFilePath());
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        var settingsPath = GetSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string GetSettingsFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrackBoy", "settings.json");
}
