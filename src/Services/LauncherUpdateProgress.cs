/*
 * Carries one launcher update progress snapshot: percent, phase text and byte counts.
 */
namespace TaldeRio.Launcher.Services;

public sealed class LauncherUpdateProgress
{
    public double Percent { get; init; }
    public string Phase { get; init; } = string.Empty;
    public long DownloadedBytes { get; init; }
    public long TotalBytes { get; init; }
}
