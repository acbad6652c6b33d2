namespace TaldeRio.Launcher.Models;

/// <summary>
/// Vom Server verwaltete Wartungsmitteilung für den Launcher.
/// </summary>
public sealed class LauncherMaintenanceContent
{
    /// <summary>
    /// The message is shown only while Enabled is true.
    /// </summary>
    public bool Enabled { get; set; }
    public string Message { get; set; } = "";
}
