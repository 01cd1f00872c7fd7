/*
 * Loads and saves AppSettings as settings.json in the per-user app-data folder. Every failure is
 * swallowed: Load falls back to defaults and Save silently does nothing.
 */
using System.IO;
using System.Text.Json;
using SqlCompare.App.Models;

namespace SqlCompare.App.Services;

public static class SettingsStore
{
    /// <summary>
    /// Computed from Folder on each access.
    /// </summary>
    public static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Per-user data folder (%AppData%\SqlCompare), where settings.json lives.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SqlCompare");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null gives defaults; unreadable or malformed files throw,
                // and the exception is caught below, so they give defaults too.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonDefaults.Options) ?? new AppSettings();
            }
        }
        catch
        {
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonDefaults.Options));
        }
        catch
        {
        }
    }
}
