namespace TaldeRio.Launcher.Models;

/// <summary>
/// Eine Datei im Update-Manifest des Launchers.
/// </summary>
public sealed class LauncherUpdateFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
