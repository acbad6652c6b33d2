/*
 * Loads launcher environment settings from TaldeRio.Environment.json in a root folder found from
 * the executable's location. Load never throws: a missing, unreadable or unparsable file, or JSON
 * null, yields a default-constructed TaldeRioEnvironment.
 */
using System.IO;
using System.Text.Json;
using TaldeRio.Launcher.Models;

namespace TaldeRio.Launcher.Services;

public static class TaldeRioEnvironmentService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Recomputed on every access, so each read walks the directory tree again; Load reads it
    /// twice.
    /// </summary>
    public static string EnvironmentPath =>
        Path.Combine(GetRootPath(), "TaldeRio.Environment.json");

    public static TaldeRioEnvironment Load()
    {
        var fallback = new TaldeRioEnvironment();

        try
        {
            if (!File.Exists(EnvironmentPath))
                return fallback;

            var json = File.ReadAllText(EnvironmentPath);
            return JsonSerializer.Deserialize<TaldeRioEnvironment>(json, Options) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Walks up from the executable folder. A RELEASES folder anywhere above wins and its parent is
    /// the root; otherwise the parent of the first STUDIO, LAUNCHER or PLATFORMSERVER folder is used.
    /// </summary>
    private static string GetRootPath()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        string? knownParent = null;

        while (directory is not null)
        {
            if (directory.Name.Equals("RELEASES", StringComparison.OrdinalIgnoreCase) && directory.Parent is not null)
                return directory.Parent.FullName;

            if (directory.Name.Equals("STUDIO", StringComparison.OrdinalIgnoreCase) ||
                directory.Name.Equals("LAUNCHER", StringComparison.OrdinalIgnoreCase) ||
                directory.Name.Equals("PLATFORMSERVER", StringComparison.OrdinalIgnoreCase))
            {
                // ??= keeps the match closest to the executable, though a RELEASES folder further
                // up still overrides it. A match that has no parent falls back to a fixed path.
                knownParent ??= directory.Parent?.FullName ?? @"C:\GARVAZO-Freunde 4.6";
            }

            directory = directory.Parent;
        }

        // Reached once the walk passes the filesystem root without finding a RELEASES folder. The
        // fixed path applies when no marker folder was seen either.
        return knownParent ?? @"C:\GARVAZO-Freunde 4.6";
    }
}
