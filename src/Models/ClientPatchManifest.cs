/*
 * Describes one client patch release: version, creation time, file count, total bytes, a relative
 * marker path with a default, and the per-file entries.
 */
namespace TaldeRio.Launcher.Models;

/// <summary>
/// Manifest der Client-Dateipatches.
/// </summary>
public sealed class ClientPatchManifest
{
    public string Version { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public string InstalledMarker { get; set; } = "bin32/garvazo.bin";
    public List<ClientPatchManifestFile> Files { get; set; } = new();
}
