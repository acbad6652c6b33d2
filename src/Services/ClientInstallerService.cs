/*
 * Downloads, verifies and installs a zipped client package described by a JSON manifest that sits
 * next to the package URL. InstallOrRepairAsync runs the steps in a fixed order: fetch and
 * validate the manifest, check free space, download to a resumable .part file, compare its
 * SHA-256, rename it to the verified zip, extract into a staging folder beside the destination,
 * check the marker file, copy over the destination and write an info file. Progress uses one 0–100
 * scale: download 0–82, hash 83, extraction 84–97, copy 98, done 100. A .part file left in local
 * app data by a failed run lets the next attempt resume.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using TaldeRio.Launcher.Models;

namespace TaldeRio.Launcher.Services;

public sealed class ClientInstallerService
{
    private const string PartialFileName = "TaldeRio_Client.zip.part";
    private const string VerifiedFileName = "TaldeRio_Client.zip";

    /// <summary>
    /// Requests never time out on the client side, so a long package download ends only through the
    /// cancellation token or a network error.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Bound case-insensitively from the manifest JSON. InstalledMarker uses forward slashes and
    /// names a file that must exist after extraction; it keeps its default when the manifest omits
    /// it.
    /// </summary>
    private sealed class ClientPackageManifest
    {
        public int SchemaVersion { get; set; }
        public string ClientVersion { get; set; } = "";
        public string PackageFile { get; set; } = "";
        public string PackageUrl { get; set; } = "";
        public long PackageSizeBytes { get; set; }
        public string PackageSha256 { get; set; } = "";
        public int FileCount { get; set; }
        public long UncompressedSizeBytes { get; set; }
        public string InstalledMarker { get; set; } = "bin32/garvazo.bin";
    }

    /// <summary>
    /// Written as indented JSON to .talderio-client.json in the destination after a successful
    /// install. FileCount is copied from the manifest, not counted on disk.
    /// </summary>
    private sealed class InstalledClientInfo
    {
        public string ClientVersion { get; set; } = "";
        public string PackageSha256 { get; set; } = "";
        public DateTime InstalledUtc { get; set; }
        public int FileCount { get; set; }
    }

    public async Task InstallAsync(
        string packageUrl,
        string destination,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Adapts the plain percentage reporter by forwarding only Percent from each structured
        // report. When no reporter is given, no adapter is created.
        var structuredProgress = progress is null
            ? null
            : new Progress<ClientInstallProgress>(value => progress.Report(value.Percent));
        await InstallOrRepairAsync(packageUrl, destination, structuredProgress, cancellationToken);
    }

    public async Task InstallOrRepairAsync(
        string packageUrl,
        string destination,
        IProgress<ClientInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Both inputs are checked before any network or disk work, so a missing setting fails
        // without side effects.
        if (string.IsNullOrWhiteSpace(packageUrl))
            throw new InvalidOperationException("Keine Client-Downloadadresse konfiguriert.");

        if (string.IsNullOrWhiteSpace(destination))
            throw new InvalidOperationException("Kein Installationsordner ausgewählt.");

        // Manifest validation and the disk-space check both run before any folder is created.
        var manifest = await DownloadManifestAsync(ResolveManifestUrl(packageUrl), cancellationToken);
        ValidateManifest(manifest);
        EnsureEnoughDiskSpace(destination, manifest);

        var downloadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaldeRio",
            "Launcher",
            "Downloads");
        Directory.CreateDirectory(downloadsFolder);
        Directory.CreateDirectory(destination);

        var partialPath = Path.Combine(downloadsFolder, PartialFileName);
        var verifiedPath = Path.Combine(downloadsFolder, VerifiedFileName);
        progress?.Report(new ClientInstallProgress
        {
            Percent = 0,
            Phase = "Download wird vorbereitet ...",
            TotalBytes = manifest.PackageSizeBytes
        });
        // Resumes from whatever .part file an earlier failed or cancelled run left behind.
        await DownloadWithResumeAsync(packageUrl, partialPath, manifest.PackageSizeBytes, progress, cancellationToken);

        progress?.Report(new ClientInstallProgress
        {
            Percent = 83,
            Phase = "SHA-256 wird geprüft ...",
            DownloadedBytes = manifest.PackageSizeBytes,
            TotalBytes = manifest.PackageSizeBytes
        });
        // On a mismatch the .part file is deleted, so the next run downloads from scratch instead
        // of resuming corrupt bytes.
        var actualSha = await ComputeSha256Async(partialPath, cancellationToken);
        if (!actualSha.Equals(manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partialPath);
            throw new InvalidDataException("Die SHA-256-Prüfung ist fehlgeschlagen. Der unvollständige Download wurde entfernt.");
        }

        // The rename happens only after the hash matches. Overwrite replaces a verified zip left
        // by an earlier run that failed at a later step.
        File.Move(partialPath, verifiedPath, true);

        // A destination folder named Client gets a sibling named Client.installing. Any leftover
        // from an earlier run is removed first.
        var stagingRoot = destination.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".installing";
        if (Directory.Exists(stagingRoot))
            Directory.Delete(stagingRoot, true);
        Directory.CreateDirectory(stagingRoot);

        try
        {
            // Extracting into staging first means a broken archive or a missing marker throws
            // before any file in the destination is touched.
            await ExtractAsync(verifiedPath, stagingRoot, progress, cancellationToken);
            var marker = manifest.InstalledMarker.Replace('/', Path.DirectorySeparatorChar);
            if (!File.Exists(Path.Combine(stagingRoot, marker)))
                throw new InvalidDataException("Der Client enthält die erwartete Datei nicht: " + manifest.InstalledMarker);

            progress?.Report(new ClientInstallProgress
            {
                Percent = 98,
                Phase = "Clientdateien werden installiert/repariert ..."
            });
            // Package files overwrite their counterparts, while destination files the package
            // lacks stay in place; this is what lets the same path repair an existing install.
            CopyDirectory(stagingRoot, destination, overwrite: true);

            var info = new InstalledClientInfo
            {
                ClientVersion = manifest.ClientVersion,
                PackageSha256 = manifest.PackageSha256,
                InstalledUtc = DateTime.UtcNow,
                FileCount = manifest.FileCount
            };
            var infoPath = Path.Combine(destination, ".talderio-client.json");
            await File.WriteAllTextAsync(
                infoPath,
                JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }),
                cancellationToken);

            // The verified zip is deleted only after full success; after a failure it stays in the
            // downloads folder.
            TryDelete(verifiedPath);
            progress?.Report(new ClientInstallProgress { Percent = 100, Phase = "Client ist bereit." });
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no staging folder outlives the
            // call.
            if (Directory.Exists(stagingRoot))
                Directory.Delete(stagingRoot, true);
        }
    }

    private async Task<ClientPackageManifest> DownloadManifestAsync(
        string manifestUrl,
        CancellationToken cancellationToken)
    {
        // A non-success status throws HttpRequestException. A JSON body of null becomes an
        // InvalidDataException.
        using var response = await _http.GetAsync(manifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<ClientPackageManifest>(
            stream,
            _jsonOptions,
            cancellationToken);
        return manifest ?? throw new InvalidDataException("Das Clientmanifest ist leer oder ungültig.");
    }

    private async Task DownloadWithResumeAsync(
        string packageUrl,
        string partialPath,
        long expectedSize,
        IProgress<ClientInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A partial file longer than the expected size cannot be a prefix of the package, so it is
        // discarded and the download starts over; one of exactly that size goes to the hash check.
        var existingLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        if (expectedSize > 0 && existingLength > expectedSize)
        {
            TryDelete(partialPath);
            existingLength = 0;
        }
        if (expectedSize > 0 && existingLength == expectedSize)
            return;

        // A nonempty .part file triggers an open-ended Range request starting at its length. For
        // example, 300 bytes on disk asks for bytes=300-.
        using var request = new HttpRequestMessage(HttpMethod.Get, packageUrl);
        if (existingLength > 0)
            request.Headers.Range = new RangeHeaderValue(existingLength, null);

        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // A 200 reply to a Range request means the server sent the whole file, so the partial file
        // is dropped and rewritten from the start. Any status other than 206 throws unless it is a
        // success code.
        if (existingLength > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            TryDelete(partialPath);
            existingLength = 0;
        }
        else if (existingLength > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            response.EnsureSuccessStatusCode();
        }

        response.EnsureSuccessStatusCode();
        // totalLength uses the manifest size whenever it is positive, which ValidateManifest
        // ensures on the install path. Content-Length is only a fallback.
        var contentLength = response.Content.Headers.ContentLength ?? 0L;
        var totalLength = expectedSize > 0
            ? expectedSize
            : existingLength + contentLength;

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Append continues the partial file after a 206 reply; Create truncates it for a fresh or
        // restarted download.
        await using var output = new FileStream(
            partialPath,
            existingLength > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true);

        var buffer = new byte[1024 * 1024];
        var downloaded = existingLength;
        var stopwatch = Stopwatch.StartNew();
        var startBytes = downloaded;

        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0)
                break;

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            downloaded += read;

            // Speed counts only the bytes fetched in this call, measured over at least 0.1 s. For
            // example, 50 MB in 10 s gives 5 MB/s, so 450 MB still to go gives an estimate of 90
            // s.
            var elapsed = Math.Max(stopwatch.Elapsed.TotalSeconds, 0.1);
            var speed = (downloaded - startBytes) / elapsed;
            // The download fills 0 to 82 percent; 500 of 1000 MB reports 41.
            var percent = totalLength > 0
                ? Math.Min(82d, downloaded * 82d / totalLength)
                : 0d;
            var remainingBytes = Math.Max(0L, totalLength - downloaded);
            // No time estimate is reported until the speed exceeds 1 byte per second.
            TimeSpan? remaining = speed > 1 ? TimeSpan.FromSeconds(remainingBytes / speed) : null;
            progress?.Report(new ClientInstallProgress
            {
                Percent = percent,
                Phase = existingLength > 0 ? "Download wird fortgesetzt ..." : "Client wird heruntergeladen ...",
                BytesPerSecond = speed,
                Remaining = remaining,
                DownloadedBytes = downloaded,
                TotalBytes = totalLength
            });
        }

        await output.FlushAsync(cancellationToken);
        // Once the stream ends, the file on disk must match the manifest size exactly, or the
        // install stops here before hashing.
        if (expectedSize > 0 && new FileInfo(partialPath).Length != expectedSize)
            throw new InvalidDataException("Die Paketgröße stimmt nicht mit dem Manifest überein.");
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        // Produces uppercase hex, which is why the caller compares case-insensitively.
        return Convert.ToHexString(hash);
    }

    private static async Task ExtractAsync(
        string zipPath,
        string destination,
        IProgress<ClientInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Clamped to 1 so an archive with no entries cannot divide by zero in the progress
        // formula.
        var total = Math.Max(archive.Entries.Count, 1);
        var index = 0;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            // Each entry's resolved path must start with the full destination path plus a
            // separator. An entry that resolves outside it, for example through .. segments,
            // aborts extraction.
            var target = Path.GetFullPath(Path.Combine(
                destination,
                entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Das Clientpaket enthält einen unsicheren Pfad.");
            }

            // An empty Name means the entry path ends in a slash, which marks a directory entry.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var source = entry.Open();
                await using var targetStream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
                await source.CopyToAsync(targetStream, 1024 * 1024, cancellationToken);
            }

            // Extraction maps to 84–97 percent; entry 100 of 200 reports 84 + 100 × 13 / 200 =
            // 90.5.
            progress?.Report(new ClientInstallProgress
            {
                Percent = 84 + index * 13d / total,
                Phase = "Client wird entpackt ..."
            });
        }
    }

    private static void CopyDirectory(string source, string destination, bool overwrite)
    {
        Directory.CreateDirectory(destination);
        // Directories are created first so that empty source folders are reproduced too.
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite);
        }
    }

    private static string ResolveManifestUrl(string packageUrl)
    {
        var uri = new Uri(packageUrl, UriKind.Absolute);
        // A path ending in /client/package is replaced by the host-rooted /client/manifest, and
        // the rest of the path is dropped. Otherwise only the last segment is replaced, so
        // /files/client.zip yields /files/client-manifest.json. In both cases any query string is
        // dropped.
        return uri.AbsolutePath.EndsWith("/client/package", StringComparison.OrdinalIgnoreCase)
            ? new Uri(uri, "/client/manifest").ToString()
            : new Uri(uri, "client-manifest.json").ToString();
    }

    private static void EnsureEnoughDiskSpace(string destination, ClientPackageManifest manifest)
    {
        // Checks the drive that holds the destination; if no root can be determined, the check is
        // skipped.
        var root = Path.GetPathRoot(Path.GetFullPath(destination));
        if (string.IsNullOrWhiteSpace(root))
            return;

        var drive = new DriveInfo(root);
        // Requires the package size plus the larger of the unpacked size and twice the package
        // size. A 2 GiB package that unpacks to 5 GiB needs 7 GiB; with no unpacked size given, it
        // needs 6 GiB.
        var recommended = manifest.PackageSizeBytes + Math.Max(
            manifest.UncompressedSizeBytes,
            manifest.PackageSizeBytes * 2L);
        if (drive.AvailableFreeSpace < recommended)
        {
            throw new IOException(
                $"Nicht genug freier Speicherplatz auf {drive.Name}. " +
                $"Benötigt werden ungefähr {FormatSize(recommended)}, " +
                $"frei sind {FormatSize(drive.AvailableFreeSpace)}.");
        }
    }

    private static string FormatSize(long bytes)
    {
        // Divides by powers of 1024 and labels the result GB, MB or KB with one decimal place. For
        // example, 1,610,612,736 bytes prints as 1.5 GB, using the current culture's decimal
        // separator.
        const double GiB = 1024d * 1024d * 1024d;
        const double MiB = 1024d * 1024d;
        if (bytes >= GiB)
            return $"{bytes / GiB:0.0} GB";
        if (bytes >= MiB)
            return $"{bytes / MiB:0.0} MB";
        return $"{bytes / 1024d:0.0} KB";
    }

    private static void ValidateManifest(ClientPackageManifest manifest)
    {
        // A positive size is required because the download's skip and final size checks apply only
        // when the size is positive. The hash must be 64 characters, the hex length of a 32-byte
        // SHA-256.
        if (manifest.PackageSizeBytes <= 0)
            throw new InvalidDataException("Das Manifest enthält keine gültige Paketgröße.");
        if (string.IsNullOrWhiteSpace(manifest.PackageSha256) || manifest.PackageSha256.Length != 64)
            throw new InvalidDataException("Das Manifest enthält keine gültige SHA-256-Prüfsumme.");
        if (string.IsNullOrWhiteSpace(manifest.InstalledMarker))
            throw new InvalidDataException("Das Manifest enthält keine Installationsmarkierung.");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Bereinigung darf den eigentlichen Fehler nicht überdecken.
        }
    }
}
