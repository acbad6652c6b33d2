namespace TaldeRio.Launcher.Models;

/// <summary>
/// Eine vom Server verwaltete Neuigkeit des Launchers.
/// </summary>
public sealed class LauncherNewsContent
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}
