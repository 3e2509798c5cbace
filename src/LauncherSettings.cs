using System.IO;
using Newtonsoft.Json;

namespace StarmadeRemake.Launcher;

/// <summary>
/// The launcher's settings, kept as JSON in the user's application-data folder.
/// </summary>
public class LauncherSettings
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "GarsaBex", "settings.json");

    public string GamePath { get; set; } = string.Empty;
    public string GitHubRepo { get; set; } = string.Empty;
    public string UpdateServerUrl { get; set; } = string.Empty;
    public string GitHubApiUrl { get; set; } = "https://api.github.com";
    public bool CloseOnLaunch { get; set; } = true;
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public string? InstalledVersion { get; set; }

    /// <summary>
    /// Loads the saved settings, or the defaults when none are saved.
    /// </summary>
    public static LauncherSettings Load()
    {
        if (!File.Exists(SettingsPath))
            return new LauncherSettings();

        return JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(SettingsPath)) ?? new LauncherSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
