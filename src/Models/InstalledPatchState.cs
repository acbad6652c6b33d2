namespace TaldeRio.Launcher.Models;

/// <summary>
/// Getrennter Versionsstand der Client-Dateipatches.
/// </summary>
public sealed class InstalledPatchState
{
    public string Version { get; set; } = string.Empty;
    public DateTime InstalledUtc { get; set; }
}
