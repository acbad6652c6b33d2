/*
 * Updates a desktop launcher from a platform server whose JSON manifest gives the newest version
 * and, for each file, a relative path, size, SHA-256 and optional URL. GetRemoteVersionAsync only
 * reads that version. DownloadAndScheduleAsync compares the version with the running executable,
 * downloads into a fresh temp staging folder just the files whose local size or hash differ, and
 * verifies each one. It then starts a cmd script that waits for this process's PID to disappear,
 * copies the staged files into the install folder and restarts the launcher. After a true result
 * the process has to exit, since the script gives up after 60 one-second checks with code 10.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldeRio.Launcher.Models;

namespace TaldeRio.Launcher.Services;

public sealed class LauncherUpdateService
{
    /// <summary>
    /// One client with a 5-second timeout serves the manifest and every file request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns the trimmed manifest version, or null on a non-success status, a null manifest or a
    /// blank version; network errors and malformed JSON surface as exceptions.
    /// </summary>
    public async Task<string?> GetRemoteVersionAsync(string platformBaseUrl, CancellationToken token)
    {
        var url = platformBaseUrl.TrimEnd('/') + "/launcher/update/manifest";
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var manifest = await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(stream, _json, token);
        var version = manifest?.Version;
        return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
    }

    /// <summary>
    /// Returns true only after files are staged and the apply script is started. Returns false for
    /// a blank URL, a failed manifest request, an empty file list, a remote version that isn't
    /// newer, or when every local file already matches. Unparsable versions, path and verification
    /// failures throw.
    /// </summary>
    public async Task<bool> DownloadAndScheduleAsync(string platformBaseUrl, CancellationToken token, IProgress<LauncherUpdateProgress>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(platformBaseUrl)) return false;
        var baseUrl = platformBaseUrl.Trim().TrimEnd('/');
        using var response = await _http.GetAsync(baseUrl + "/launcher/update/manifest", HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) return false;
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var manifest = await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(stream, _json, token);
        if (manifest == null || manifest.Files.Count == 0) return false;
        var currentExe = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher-Pfad unbekannt.");
        var currentExeName = Path.GetFileName(currentExe);
        // A missing FileVersion is null, so TryParse fails and this throws instead of returning
        // false.
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(currentExe).FileVersion, out var current) ||
            !Version.TryParse(manifest.Version, out var remote))
        {
            throw new InvalidDataException("Launcher-Version im Update oder auf diesem PC ist ungültig.");
        }
        if (Full(remote) <= Full(current)) return false;

        var files = manifest.Files;
        // The running executable's file name must appear exactly once, case-insensitively, because
        // a later step picks that entry as the executable to restart.
        if (files.Count(x => x.Path.Equals(currentExeName, StringComparison.OrdinalIgnoreCase)) != 1)
            throw new InvalidDataException("Das Launcher-Update enthält keine eindeutige EXE.");
        var targetDir = Path.GetDirectoryName(Path.GetFullPath(currentExe))
            ?? throw new InvalidOperationException("Launcher-Zielordner unbekannt.");
        var missing = new List<LauncherUpdateFile>();
        foreach (var item in files)
        {
            token.ThrowIfCancellationRequested();
            // Entries with a blank path are skipped here and so are never downloaded.
            if (string.IsNullOrWhiteSpace(item.Path)) continue;
            // SafePath throws for any entry resolving outside the install folder, which aborts the
            // update before anything is downloaded.
            var dest = SafePath(targetDir, item.Path);
            if (!File.Exists(dest)) { missing.Add(item); continue; }
            var info = new FileInfo(dest);
            // The length check comes first, so a file of the wrong size is never hashed.
            if (info.Length != item.Size) { missing.Add(item); continue; }
            var hash = await HashAsync(dest, token);
            if (!string.Equals(hash, item.Sha256, StringComparison.OrdinalIgnoreCase)) missing.Add(item);
        }
        if (missing.Count == 0) return false;

        // A GUID-named folder per run keeps this staging apart from any other run's files.
        var staging = Path.Combine(Path.GetTempPath(), "GARVAZO_Freunde_Launcher_Update_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // Negative sizes count as 0 and the total is at least 1, so the percent never divides by
        // zero. Example: sizes 300 and 700 give 1000; 450 bytes into the second file, done is 750,
        // which reports 75%.
        var total = Math.Max(1L, missing.Sum(x => Math.Max(0L, x.Size)));
        long received = 0;
        try
        {
            foreach (var item in missing)
            {
                token.ThrowIfCancellationRequested();
                var tempPath = SafePath(staging, item.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
                // A manifest URL is appended to the base URL as given, so it needs a leading
                // slash; otherwise BuildFileUrl derives the URL from the path.
                var fileUrl = string.IsNullOrWhiteSpace(item.Url) ? BuildFileUrl(baseUrl, item.Path) : baseUrl + item.Url;
                using var file = await _http.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, token);
                file.EnsureSuccessStatusCode();
                await using var source = await file.Content.ReadAsStreamAsync(token);
                await using (var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    var buffer = new byte[1024 * 1024];
                    long fileReceived = 0;
                    while (true)
                    {
                        var count = await source.ReadAsync(buffer.AsMemory(), token);
                        if (count == 0) break;
                        await destination.WriteAsync(buffer.AsMemory(0, count), token);
                        fileReceived += count;
                        var done = received + fileReceived;
                        // Percent is capped at 99 while bytes arrive, so 100 appears only after
                        // every file has passed its checks.
                        progress?.Report(new LauncherUpdateProgress { Percent = Math.Min(99, done * 100.0 / total), DownloadedBytes = done, TotalBytes = total, Phase = "Launcher wird geladen: " + Path.GetFileName(item.Path) });
                    }
                }
                // The size and hash checks run after the write stream is disposed, so they see the
                // complete file.
                var info = new FileInfo(tempPath);
                if (info.Length != item.Size) throw new InvalidDataException("Launcher-Dateigröße stimmt nicht: " + item.Path);
                var hash = await HashAsync(tempPath, token);
                if (!string.Equals(hash, item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Launcher-Prüfsumme stimmt nicht: " + item.Path);
                // The running total advances only for a verified file, keeping the next file's
                // progress based on confirmed bytes.
                received += Math.Max(0, item.Size);
            }
        }
        catch
        {
            // Nothing staged is used after a failed or cancelled download, so the folder goes.
            try { Directory.Delete(staging, true); } catch { }
            throw;
        }
        progress?.Report(new LauncherUpdateProgress { Percent = 100, DownloadedBytes = total, TotalBytes = total, Phase = "Launcher-Update heruntergeladen." });

        // The executable is looked up among the downloaded files only; if it already matched
        // locally it is absent from that list and this throws, even when other files differed.
        var newExe = missing.SingleOrDefault(x => x.Path.Equals(currentExeName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Das Launcher-Update enthält keine neue EXE.");
        var newInfo = FileVersionInfo.GetVersionInfo(SafePath(staging, newExe.Path));
        // The staged executable's own file version must equal the manifest version after padding.
        if (!Version.TryParse(newInfo.FileVersion, out var newVersion) || Full(newVersion) != Full(remote))
            throw new InvalidDataException("Die heruntergeladene Launcher-EXE passt nicht zur Manifest-Version.");

        var finalExe = SafePath(targetDir, newExe.Path);
        var script = Path.Combine(staging, "GARVAZO_Freunde_Apply_Update.cmd");
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("setlocal EnableExtensions");
        // Switches the console to UTF-8, which matches the UTF-8 text Encoding.Default writes in
        // .NET, so non-ASCII paths keep their meaning.
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine($"set \"PID={Environment.ProcessId}\"");
        sb.AppendLine("set \"TRIES=0\"");
        sb.AppendLine(":wait");
        // find sets errorlevel 1 when the PID is no longer listed, which sends control to the copy
        // steps.
        sb.AppendLine("tasklist /FI \"PID eq %PID%\" | find \"%PID%\" >nul");
        sb.AppendLine("if errorlevel 1 goto replace");
        sb.AppendLine("timeout /t 1 /nobreak >nul");
        sb.AppendLine("set /a TRIES+=1");
        sb.AppendLine("if %TRIES% LSS 60 goto wait");
        sb.AppendLine("exit /b 10");
        sb.AppendLine(":replace");
        foreach (var item in missing)
        {
            // The index suffix keeps each goto label unique even when two paths reduce to the same
            // letters and digits.
            var label = SafeLabel(item.Path) + "_" + missing.IndexOf(item);
            var source = SafePath(staging, item.Path);
            var destination = SafePath(targetDir, item.Path);
            var dir = Path.GetDirectoryName(destination)!;
            sb.AppendLine($"if not exist \"{EscapeCmd(dir)}\" mkdir \"{EscapeCmd(dir)}\"");
            sb.AppendLine("set \"COPYTRIES=0\"");
            sb.AppendLine($":copy_retry_{label}");
            sb.AppendLine($"copy /y \"{EscapeCmd(source)}\" \"{EscapeCmd(destination)}\" >nul");
            // The byte comparison runs only after a successful copy; a failed copy or mismatch
            // retries once a second up to 15 times, then exits with 20, leaving files copied so
            // far in place.
            sb.AppendLine($"if not errorlevel 1 fc /b \"{EscapeCmd(source)}\" \"{EscapeCmd(destination)}\" >nul");
            sb.AppendLine($"if not errorlevel 1 goto copy_ok_{label}");
            sb.AppendLine("timeout /t 1 /nobreak >nul");
            sb.AppendLine("set /a COPYTRIES+=1");
            sb.AppendLine($"if %COPYTRIES% LSS 15 goto copy_retry_{label}");
            sb.AppendLine("exit /b 20");
            sb.AppendLine($":copy_ok_{label}");
        }
        // Starts the new executable before the staging folder, including this script, is removed.
        sb.AppendLine($"start \"\" \"{EscapeCmd(finalExe)}\"");
        sb.AppendLine($"rmdir /s /q \"{EscapeCmd(staging)}\" 2>nul");
        sb.AppendLine("exit /b 0");
        await File.WriteAllTextAsync(script, sb.ToString(), Encoding.Default, token);
        // Shell execution lets Windows run the .cmd file through its association, in a hidden
        // window.
        Process.Start(new ProcessStartInfo { FileName = script, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = staging });
        return true;
    }

    private static string BuildFileUrl(string baseUrl, string relativePath)
    {
        // Backslashes become slashes, empty segments are dropped and each segment is escaped, e.g.
        // "lib\\my file.dll" becomes "lib/my%20file.dll".
        var escaped = string.Join('/', relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        return baseUrl + "/launcher/update/files/" + escaped;
    }
    private static string SafePath(string root, string relative)
    {
        // The trailing separator stops a root like C:\App from accepting C:\AppX\... by plain
        // prefix match.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsicherer Update-Pfad: " + relative);
        return combined;
    }
    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(file, token);
        // Lowercase hex; both comparisons against the manifest ignore case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
    private static Version Full(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    private static string EscapeCmd(string text) => text.Replace("\"", "\"\"");
    /// <summary>
    /// Keeps at most 30 letters and digits, falling back to "file" when none remain.
    /// </summary>
    private static string SafeLabel(string text) => new string(text.Where(char.IsLetterOrDigit).Take(30).ToArray()) is { Length: > 0 } label ? label : "file";
}
