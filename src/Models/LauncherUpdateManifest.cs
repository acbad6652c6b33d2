/*
 * Describes a launcher self-update release: version, creation time, file count, total byte size
 * and the file list, which starts empty.
 */
namespace TaldeRio.Launcher.Models;

/// <summary>
/// Update-Manifest für den Launcher-Selbstupdate-Kanal.
/// </summary>
public sealed class LauncherUpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public List<LauncherUpdateFile> Files { get; set; } = new();
}
