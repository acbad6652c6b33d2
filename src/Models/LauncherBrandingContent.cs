/*
 * Holds the logo reference and the header texts; the initializers give non-empty fallback texts,
 * while the logo defaults to an empty string.
 */
namespace TaldeRio.Launcher.Models;

/// <summary>
/// Vom Server verwaltbare Texte der Launcher-Kopfzeile.
/// </summary>
public sealed class LauncherBrandingContent
{
    public string Logo { get; set; } = "";
    public string MainTitle { get; set; } = "TALDERIO";
    public string WelcomeText { get; set; } = "Willkommen bei TaldeRio";
    public string VersionText { get; set; } = "TaldeRio Launcher 32.6 • Datei-Patches • Reparatur • Sicherer Clientstart";
}
