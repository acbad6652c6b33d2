/*
 * Brings a local client folder up to the version named in a remote JSON patch manifest.
 * ApplyAvailablePatchAsync reads the manifest and compares its version with the one stored in a
 * state file in the client root. It then checks each listed file by size and SHA-256 and downloads
 * only mismatching files, each into a side file that replaces the target once verified. Entries
 * marked as deleted are then removed, and the folder must pass a marker and file-count check
 * before the new version is saved. Progress is reported to the caller in bytes through IProgress.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TaldeRio.Launcher.Models;

namespace TaldeRio.Launcher.Services;

public sealed class ClientPatchService
{
    /// <summary>
    /// Lives in the client root. Its version decides whether a patch is needed, and
    /// ValidateInstalledClient leaves it out of the file count.
    /// </summary>
    private const string StateFileName = ".talderio-install.json";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Used both to read the manifest, matching property names regardless of case, and to write the
    /// indented state file.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Returns false when no manifest URL is set or the installed version already equals the
    /// manifest's, ignoring case, and true after a full patch. Other problems surface as exceptions
    /// and leave the old state file in place, so the next call tries again.
    /// </summary>
    public async Task<bool> ApplyAvailablePatchAsync(string manifestUrl, string clientRoot,
        IProgress<ClientPatchProgress>? progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return false;

        Directory.CreateDirectory(clientRoot);
        var manifest = await DownloadManifestAsync(manifestUrl, cancellationToken);
        if (string.IsNullOrWhiteSpace(manifest.Version))
            throw new InvalidDataException("Das Patch-Manifest enthält keine Version.");

        var installed = await GetInstalledVersionAsync(clientRoot, cancellationToken);
        if (string.Equals(installed, manifest.Version, StringComparison.OrdinalIgnoreCase))
            return false;

        // A new version without a file list cannot be applied, so this throws rather than
        // recording the version as installed.
        if (manifest.Files is not { Count: > 0 })
        {
            throw new InvalidOperationException("Es ist ein Server-Patch " + manifest.Version + " vorhanden, aber die Planaktion enthält keine Dateiliste. Bitte build/upload-client-patch.ps1 erneut ausführen.");
        }

        var entries = manifest.Files.Where(entry => !IsDelete(entry)).ToList();
        // A negative size means unknown and adds nothing; for example, sizes 300, -1 and 100 give
        // a total of 400.
        var totalBytes = entries.Sum(entry => Math.Max(0, entry.Size));
        long doneBytes = 0;

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries without a path add nothing to the progress count.
            if (string.IsNullOrWhiteSpace(entry.Path))
                continue;

            // Throws before any write if the path would leave the client root.
            var target = ResolveSafeTarget(clientRoot, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // A file present without a manifest hash is never treated as current and is downloaded
            // again.
            var fileIsCurrent = File.Exists(target) && !string.IsNullOrWhiteSpace(entry.Sha256);
            if (fileIsCurrent)
            {
                var fileInfo = new FileInfo(target);
                // The length check runs before hashing, so a size mismatch avoids reading the
                // whole file; a negative size skips it and leaves the decision to the hash.
                fileIsCurrent = entry.Size < 0 || fileInfo.Length == entry.Size;
                if (fileIsCurrent)
                {
                    var currentHash = await ComputeSha256Async(target, cancellationToken);
                    fileIsCurrent = string.Equals(currentHash, entry.Sha256, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (!fileIsCurrent)
            {
                var downloadUrl = BuildFileUrl(manifestUrl, entry.Path);
                // Writing beside the target means a failed or rejected transfer never overwrites
                // the existing file. A leftover side file is replaced on the next attempt and is
                // not counted as a client file.
                var partPath = target + ".talderio.download";
                await DownloadFileAsync(downloadUrl, partPath, entry.Size, doneBytes, totalBytes, progress, cancellationToken);
                if (!string.IsNullOrWhiteSpace(entry.Sha256))
                {
                    var hash = await ComputeSha256Async(partPath, cancellationToken);
                    if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("SHA256-Prüfung fehlgeschlagen für " + entry.Path);
                }
                File.Move(partPath, target, true);
            }
            // Counted for every entry, whether downloaded or already current. With a total of 400,
            // a 100-byte entry moves the bar to 25. The value is capped at 99.9, so the caller
            // decides when the patch counts as finished.
            doneBytes += Math.Max(0, entry.Size);
            progress?.Report(new ClientPatchProgress
            {
                Percent = totalBytes <= 0 ? 99.9 : Math.Min(99.9, doneBytes * 100.0 / totalBytes),
                Phase = doneBytes < totalBytes ? "Client-Patch wird verifiziert ..." : "Client-Patch wird geprüft ...",
                DownloadedBytes = doneBytes,
                TotalBytes = totalBytes
            });
        }

        // Deletions run only after every download succeeded; a file that is already gone is not an
        // error.
        foreach (var entry in manifest.Files.Where(IsDelete).Where(entry => !string.IsNullOrWhiteSpace(entry.Path)))
        {
            var target = ResolveSafeTarget(clientRoot, entry.Path);
            if (File.Exists(target))
                File.Delete(target);
        }

        // Validation comes before the state is saved, so a client that fails these checks is
        // patched again on the next call.
        ValidateInstalledClient(clientRoot, manifest);
        await SaveStateAsync(clientRoot, manifest.Version, cancellationToken);
        return true;
    }

    public async Task<string?> GetRemoteVersionAsync(string manifestUrl, CancellationToken token)
        => string.IsNullOrWhiteSpace(manifestUrl) ? null : (await DownloadManifestAsync(manifestUrl, token)).Version?.Trim();

    /// <summary>
    /// Any read or parse failure yields null, which never equals a manifest version and so leads to
    /// a patch.
    /// </summary>
    public async Task<string?> GetInstalledVersionAsync(string clientRoot, CancellationToken token)
    {
        try
        {
            var statePath = Path.Combine(clientRoot, StateFileName);
            if (!File.Exists(statePath)) return null;
            var state = JsonSerializer.Deserialize<InstalledPatchState>(await File.ReadAllTextAsync(statePath, token),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return string.IsNullOrWhiteSpace(state?.Version) ? null : state!.Version!.Trim();
        }
        catch { return null; }
    }

    private async Task<ClientPatchManifest> DownloadManifestAsync(string url, CancellationToken token)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // A JSON literal null deserializes to null and is turned into an error here.
        return await JsonSerializer.DeserializeAsync<ClientPatchManifest>(stream, _json, token)
               ?? throw new InvalidDataException("Das Patch-Manifest ist leer oder ungültig.");
    }

    /// <summary>
    /// Streams one file in 1 MiB blocks. After each block it reports progress against the whole
    /// patch: completedBefore plus the bytes of this file so far.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destination, long expectedSize, long completedBefore, long totalBytes,
        IProgress<ClientPatchProgress>? progress, CancellationToken token)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(token);
        // FileMode.Create truncates a side file left by an earlier failed run.
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None,
            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        long fileBytes = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, token);
            if (read == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            fileBytes += read;
            var current = completedBefore + fileBytes;
            progress?.Report(new ClientPatchProgress
            {
                Percent = Math.Min(99.9, current * 100.0 / totalBytes),
                Phase = "Client-Patch wird heruntergeladen ...",
                DownloadedBytes = current,
                TotalBytes = totalBytes
            });
        }
        // A negative expected size disables this check; a short or long body throws before the
        // caller hashes or moves the file.
        if (expectedSize >= 0 && fileBytes != expectedSize)
            throw new InvalidDataException($"Dateigröße stimmt nicht ({fileBytes:n0} statt {expectedSize:n0} Bytes).");
    }

    /// <summary>
    /// Example: for a manifest URL ending in /client/patch/manifest and the path data\sub
    /// dir\x.pak, everything up to the last slash is kept and the result ends in
    /// /client/patch/files/data/sub%20dir/x.pak. Segments are escaped one by one so the slashes
    /// stay separators, and empty segments are dropped.
    /// </summary>
    private static string BuildFileUrl(string manifestUrl, string relativePath)
    {
        var baseUrl = manifestUrl[..manifestUrl.LastIndexOf('/')];
        var encoded = string.Join('/', relativePath.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
        return baseUrl + "/files/" + encoded;
    }

    private static string ResolveSafeTarget(string clientRoot, string relativePath)
    {
        // The added separator makes a sibling folder such as Client2 fail the prefix test for root
        // Client. GetFullPath resolves .. segments first, so data/../../x is rejected.
        var baseFull = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(baseFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsicherer Patch-Pfad: " + relativePath);
        return target;
    }

    private static void ValidateInstalledClient(string clientRoot, ClientPatchManifest manifest)
    {
        // Falls back to the default binary below bin32 when the manifest names no marker.
        var marker = string.IsNullOrWhiteSpace(manifest.InstalledMarker) ? "bin32/garvazo.bin" : manifest.InstalledMarker;
        var markerPath = ResolveSafeTarget(clientRoot, marker);
        if (!File.Exists(markerPath))
            throw new InvalidDataException("Der Client ist noch nicht vollständig. Erwartete Startdatei fehlt: " + marker);

        // A FileCount of zero or less skips the count. Extra files are allowed; only fewer than
        // listed fail.
        if (manifest.FileCount > 0)
        {
            // Filtering by suffix keeps the state file and leftover download side files out of the
            // count.
            var actualCount = Directory.EnumerateFiles(clientRoot, "*", SearchOption.AllDirectories)
                .Count(path => !path.EndsWith(StateFileName, StringComparison.OrdinalIgnoreCase)
                               && !path.EndsWith(".talderio.download", StringComparison.OrdinalIgnoreCase));
            if (actualCount < manifest.FileCount)
                throw new InvalidDataException($"Der Client ist unvollständig ({actualCount:n0} von mindestens {manifest.FileCount:n0} Dateien).");
        }
    }

    /// <summary>
    /// Both the German and the English label mean deletion; any other change type is downloaded.
    /// </summary>
    private static bool IsDelete(ClientPatchManifestFile entry)
        => entry.ChangeType.Equals("Gelöscht", StringComparison.OrdinalIgnoreCase)
           || entry.ChangeType.Equals("Deleted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns lowercase hex; callers compare ignoring case, so uppercase hashes in the manifest
    /// also match.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private async Task SaveStateAsync(string clientRoot, string version, CancellationToken token)
    {
        var state = new InstalledPatchState { Version = version, InstalledUtc = DateTime.UtcNow };
        await File.WriteAllTextAsync(Path.Combine(clientRoot, StateFileName), JsonSerializer.Serialize(state, _json), token);
    }
}
