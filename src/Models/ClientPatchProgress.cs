namespace TaldeRio.Launcher.Models;

public sealed class ClientPatchProgress
{
    public double Percent { get; init; }
    public string Phase { get; init; } = string.Empty;
    public long DownloadedBytes { get; init; }
    public long TotalBytes { get; init; }
}
