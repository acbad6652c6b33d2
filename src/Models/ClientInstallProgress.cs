/*
 * Snapshot of an install or download step, set only when created: percent, throughput, optional
 * remaining time, byte counts and a phase label.
 */
namespace TaldeRio.Launcher.Models;

public sealed class ClientInstallProgress
{
    public double Percent { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Remaining { get; init; }
    public long DownloadedBytes { get; init; }
    public long TotalBytes { get; init; }
    public string Phase { get; init; } = "";
}
