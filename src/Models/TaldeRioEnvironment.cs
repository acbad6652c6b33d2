/*
 * Gathers the default version, root folder, source and release folders, client locations and
 * platform URLs in one settable object; every path default lies under the same root folder except
 * the local client path.
 */
namespace TaldeRio.Launcher.Models;

/// <summary>
/// Zentrale Pfad- und Versionsdefinition für Launcher und Studio.
/// </summary>
public sealed class TaldeRioEnvironment
{
    public string Version { get; set; } = "4.6.0";
    public string RootPath { get; set; } = @"C:\GARVAZO-Freunde 4.6";

    public string ServerProjectRoot { get; set; } = @"C:\GARVAZO-Freunde 4.6";
    public string StudioSourcePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\STUDIO\Source\TaldeRio.Studio";
    public string LauncherSourcePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\LAUNCHER\Source\TaldeRio.Launcher";
    public string PlatformServerSourcePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\PLATFORMSERVER\Source";
    public string StudioReleasePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\STUDIO\Release";
    public string LauncherReleasePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\LAUNCHER\Release";
    public string PlatformServerReleasePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\PLATFORMSERVER\Release";

    /// <summary>
    /// The %LOCALAPPDATA% token is plain text here; nothing in this class expands it into a real
    /// folder.
    /// </summary>
    public string LocalClientPath { get; set; } = @"%LOCALAPPDATA%\GARVAZO Freunde 4.6\Client";
    public string ClientPackagePath { get; set; } = @"C:\GARVAZO-Freunde 4.6\CLIENT";

    public string PlatformApiUrl { get; set; } = @"http://203.0.113.10:8188";
    /// <summary>
    /// The package URL default is the API URL default plus /client/package.
    /// </summary>
    public string ClientPackageUrl { get; set; } = @"http://203.0.113.10:8188/client/package";
}
