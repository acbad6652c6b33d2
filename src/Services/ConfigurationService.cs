/*
 * Locates, loads and saves the launcher's JSON settings and forces the connection values on each
 * load. The constructor picks the file once: the preview file in the designer preview, otherwise
 * launcher.json beside the executable if present, otherwise one in a per-user local folder that it
 * creates. Load then applies environment values and fixed host, port and profile settings to
 * whatever it reads.
 */
using System.IO;
using System.Text.Json;
using TaldeRio.Launcher.Models;

namespace TaldeRio.Launcher.Services;

public sealed class ConfigurationService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public string ConfigurationPath { get; }
    public ConfigurationService()
    {
        // In Visual Studio kann Studio ein Design-Assembly in einen isolierten Codegen-Ordner laden.
        // Für die Vorschau wird deshalb ausschließlich die explizit übergebene launcher.json verwendet.
        if (App.IsStudioPreview && !string.IsNullOrWhiteSpace(App.PreviewConfigurationPath) && File.Exists(App.PreviewConfigurationPath))
        {
            ConfigurationPath = App.PreviewConfigurationPath;
            return;
        }

        var appPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (File.Exists(appPath)) { ConfigurationPath = appPath; return; }
        var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeRio", "Launcher");
        Directory.CreateDirectory(localFolder);
        ConfigurationPath = Path.Combine(localFolder, "launcher.json");
    }
    public LauncherConfiguration Load()
    {
        try
        {
            // A missing file is created from defaults; an unreadable one falls back to defaults
            // without being overwritten.
            if (!File.Exists(ConfigurationPath))
            {
                var created = ApplyEnvironment(new LauncherConfiguration());
                Save(created);
                return created;
            }
            var loaded = JsonSerializer.Deserialize<LauncherConfiguration>(File.ReadAllText(ConfigurationPath), Options) ?? new LauncherConfiguration();
            return ApplyEnvironment(loaded);
        }
        catch { return ApplyEnvironment(new LauncherConfiguration()); }
    }

    private static LauncherConfiguration ApplyEnvironment(LauncherConfiguration configuration)
    {
        var env = TaldeRioEnvironmentService.Load();

        // The environment's client path only fills an empty setting, while API and package URLs
        // from the environment always replace stored ones.
        if (string.IsNullOrWhiteSpace(configuration.ClientPath) && !string.IsNullOrWhiteSpace(env.LocalClientPath))
            configuration.ClientPath = Environment.ExpandEnvironmentVariables(env.LocalClientPath);
        if (!string.IsNullOrWhiteSpace(env.PlatformApiUrl))
            configuration.PlatformApiUrl = env.PlatformApiUrl.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(env.ClientPackageUrl))
            configuration.ClientPackageUrl = env.ClientPackageUrl;

        // All three profiles point to the API host on the same port, so stored hosts and ports
        // never survive a load.
        var platformHost = new Uri(configuration.PlatformApiUrl).Host;
        configuration.ActiveProfile = "LIVE";
        configuration.HomeHost   = platformHost;
        configuration.TestHost   = platformHost;
        configuration.LiveHost   = platformHost;
        configuration.HomePort   = 2206;
        configuration.TestPort   = 2206;
        configuration.LivePort   = 2206;
        // Filled only when empty, so a saved portal URL is kept.
        if (string.IsNullOrWhiteSpace(configuration.BugPortalUrl))
            configuration.BugPortalUrl = "http://203.0.113.10:3000";
        // Example: an API URL of .../api/ from the environment is trimmed to .../api, which gives
        // .../api/client/patch/manifest.
        configuration.ClientPatchManifestUrl = configuration.PlatformApiUrl + "/client/patch/manifest";
        return configuration;
    }
    public void Save(LauncherConfiguration configuration) => File.WriteAllText(ConfigurationPath, JsonSerializer.Serialize(configuration, Options));
}
