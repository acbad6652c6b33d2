namespace TaldeRio.Launcher.Models;

/// <summary>
/// Eine Datei im Manifest der Client-Dateipatches.
/// </summary>
public sealed class ClientPatchManifestFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
}
