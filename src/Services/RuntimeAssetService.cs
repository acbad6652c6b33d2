/*
 * Copies default event images bundled as application resources into a per-user folder.
 * EnsureExtracted creates the event folder and hands each resource to TryExtract, which skips
 * targets that already exist with content and ignores any failure, so a missing image never stops
 * startup.
 */
using System.IO;

namespace TaldeRio.Launcher.Services;

/// <summary>
/// Entpackt Standard-Grafiken in das lokale Laufzeitverzeichnis.
/// </summary>
public static class RuntimeAssetService
{
    /// <summary>
    /// The root path is computed once when the type initializes; the event and tools paths are
    /// rebuilt from it on each access.
    /// </summary>
    public static string RootDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVAZO Freunde", "Launcher", "RuntimeAssets", "46.4.1");
    public static string EventDirectory => Path.Combine(RootDirectory, "Assets", "Event");
    public static string ToolsDirectory => Path.Combine(RootDirectory, "Tools");

    public static void EnsureExtracted()
    {
        Directory.CreateDirectory(EventDirectory);
        TryExtract("Assets/Event/Eventold.jpg", Path.Combine(EventDirectory, "Eventold.jpg"));
        TryExtract("Assets/Event/Event_Default.png", Path.Combine(EventDirectory, "Event_Default.png"));
        TryExtract("Assets/Event/ChatGPT Image 26. Juli 2026, 17_05_43_2.png", Path.Combine(EventDirectory, "ChatGPT Image 26. Juli 2026, 17_05_43_2.png"));
    }

    private static void TryExtract(string resourcePath, string targetPath)
    {
        // A zero-length file counts as missing and is written again.
        if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0) return;
        try
        {
            var resource = System.Windows.Application.GetResourceStream(new Uri(resourcePath, UriKind.Relative));
            if (resource is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            using var input = resource.Stream;
            using var output = File.Create(targetPath);
            input.CopyTo(output);
        }
        catch
        {
            // Ein fehlendes Grundbild darf den Launcher nicht blockieren.
        }
    }
}
