namespace TaldeRio.Launcher.Models;

/// <summary>
/// Vom Server verwaltetes Event des Launchers; Image ist ein Asset-Dateiname.
/// </summary>
public sealed class LauncherEventContent
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Image { get; set; } = "";
}
