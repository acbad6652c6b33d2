/*
 * Finds, checks and starts a local game client. The path helpers accept either the client folder
 * or the binary itself and look for the binary directly, under bin32 or in the folder root. Start
 * resolves the binary and client root and rewrites a start batch there with arguments from
 * BuildArguments. It then writes a timestamped diagnostic note, launches an optional mouse helper
 * and runs the batch through the command interpreter, which starts the binary and exits. IsRunning
 * and CheckServerAsync offer a process check and a TCP reachability probe.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace TaldeRio.Launcher.Services;

public sealed class ClientService
{
    /// <summary>
    /// Characters that cmd would read as operators, variable expansion or line breaks in the
    /// generated batch line.
    /// </summary>
    private static readonly char[] BatchControlCharacters = { '&', '|', '<', '>', '^', '%', '\r', '\n' };

    /// <summary>
    /// Example: a quoted folder "X" becomes X. If X\bin32 holds the binary, that path is returned;
    /// otherwise the result is X plus the binary name, which may not exist, so callers check it
    /// with File.Exists or IsValid. Null is treated as empty.
    /// </summary>
    public string GetGarvazoBin(string clientPath)
    {
        var value = (clientPath ?? "").Trim().Trim('"');
        if (File.Exists(value) && Path.GetFileName(value).Equals("garvazo.bin", StringComparison.OrdinalIgnoreCase)) return value;
        var bin32Path = Path.Combine(value, "bin32", "garvazo.bin");
        if (File.Exists(bin32Path)) return bin32Path;
        return Path.Combine(value, "garvazo.bin");
    }

    public bool IsValid(string clientPath) => File.Exists(GetGarvazoBin(clientPath));

    /// <summary>
    /// Tries the configured path, the environment's client path, the per-user install folder and
    /// then the fixed folders, in that order. It returns the first one holding the binary, or null
    /// when none does.
    /// </summary>
    public string Detect(string configured)
    {
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaldeRio", "Client");

        return new[]
        {
            configured,
            Environment.ExpandEnvironmentVariables(TaldeRioEnvironmentService.Load().LocalClientPath),
            installRoot,
            @"C:\VeltaTor 4.6\CLIENT",
            @"C:\VeltaTor 4.6\CLIENT",
            @"C:\Games\GARVAZO",
            @"D:\Games\GARVAZO"
        }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && IsValid(path))!;
    }

    /// <summary>
    /// Example: host " srv ", port 2206 and an empty language give -ip:srv -port:2206, the fixed
    /// switches and -lang:deu. Extra text is trimmed and appended after one space.
    /// </summary>
    public string BuildArguments(string host, int port, string language, string extra)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("Server/IP fehlt.");
        if (port is < 1 or > 65535) throw new InvalidOperationException("Port muss zwischen 1 und 65535 liegen.");
        var currentLanguage = string.IsNullOrWhiteSpace(language) ? "deu" : language.Trim().ToLowerInvariant();
        var arguments = $"-ip:{host.Trim()} " +
                        $"-port:{port} " +
                        "-cc:2 -noauthgg -ls -charnamemenu -ncg -nokicks " +
                        $"-lang:{currentLanguage} -noweb -ingameshop -nokickshop -shop -nowebshop " +
                        "-win10-mouse-fix -windowed-mouse-fix";
        return string.IsNullOrWhiteSpace(extra) ? arguments : arguments + " " + extra.Trim();
    }

    public bool IsRunning() => Process.GetProcesses().Any(p => p.ProcessName.Equals("garvazo", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any connection error, or the 1.2-second timeout, yields false.
    /// </summary>
    public async Task<bool> CheckServerAsync(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(1200);
            await client.ConnectAsync(host, port, timeout.Token);
            return client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// The batch is rewritten on every start, so it always carries the current arguments. The
    /// running-process check applies only when preventDuplicate is set.
    /// </summary>
    public void Start(string path, string host, int port, string language, string extra, bool preventDuplicate)
    {
        var bin = GetGarvazoBin(path);
        if (!File.Exists(bin)) throw new FileNotFoundException("garvazo.bin wurde nicht gefunden.", bin);
        if (preventDuplicate && IsRunning()) throw new InvalidOperationException("GARVAZO läuft bereits.");
        var clientRoot = GetClientRoot(bin);
        var startBatch = Path.Combine(clientRoot, "Freindsstart.bat");

        WriteClientStartBatch(startBatch, host, port, language, extra);
        WriteBatchDiagnostic(clientRoot, startBatch);
        StartOptionalMouseFix(clientRoot);
        StartClientBatch(clientRoot, startBatch);
    }

    private void WriteClientStartBatch(string startBatch, string host, int port, string language, string extra)
    {
        var garvazoArguments = BuildArguments(host, port, language, extra);
        // Rejected here because the arguments are written verbatim into a batch line.
        if (garvazoArguments.IndexOfAny(BatchControlCharacters) >= 0)
            throw new InvalidOperationException("Die Startparameter enthalten ungültige Zeichen.");
        // %~dp0 switches to the batch's own folder, so the relative bin32 path works because the
        // batch is written to the client root. start lets the batch exit without waiting for the
        // client.
        var content =
            "@echo off\r\n" +
            "title VeltaTor 4.6 Client - VPS\r\n" +
            "cd /d \"%~dp0\"\r\n" +
            "start \"\" \"bin32\\garvazo.bin\" " + garvazoArguments + "\r\n" +
            "exit /b 0\r\n";
        // Written without a byte-order mark, since those bytes would come before the first command
        // and cmd would not recognise it.
        File.WriteAllText(startBatch, content, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Example: X\bin32\binary gives X; a binary anywhere else gives its own folder.
    /// </summary>
    private static string GetClientRoot(string garvazoBin)
    {
        var folder = Path.GetDirectoryName(garvazoBin)
                     ?? throw new InvalidOperationException("Der Ordner von garvazo.bin konnte nicht bestimmt werden.");
        var directory = new DirectoryInfo(folder);
        if (directory.Name.Equals("bin32", StringComparison.OrdinalIgnoreCase) && directory.Parent is not null)
            return directory.Parent.FullName;
        return folder;
    }

    /// <summary>
    /// Looks in Tools first, then in the root, and starts the helper only if no process of that
    /// name is running.
    /// </summary>
    private static void StartOptionalMouseFix(string clientRoot)
    {
        var tool = new[]
        {
            Path.Combine(clientRoot, "Tools", "VeltaTorMouseFix.exe"),
            Path.Combine(clientRoot, "VeltaTorMouseFix.exe")
        }.FirstOrDefault(File.Exists);
        if (tool is null) return;
        if (Process.GetProcesses().Any(process => process.ProcessName.Equals("VeltaTorMouseFix", StringComparison.OrdinalIgnoreCase))) return;
        Process.Start(new ProcessStartInfo { FileName = tool, WorkingDirectory = Path.GetDirectoryName(tool), UseShellExecute = true });
    }

    private static void StartClientBatch(string clientRoot, string startBatch)
    {
        // Falls back to cmd.exe in the system folder when ComSpec is unset; /d skips AutoRun
        // commands.
        var comSpec = Environment.GetEnvironmentVariable("ComSpec")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        var psi = new ProcessStartInfo
        {
            FileName = comSpec,
            Arguments = "/d /s /c call \"" + startBatch + "\"",
            WorkingDirectory = clientRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        if (Process.Start(psi) is null)
            throw new InvalidOperationException("Freindsstart.bat konnte nicht gestartet werden.");
    }

    private static void WriteBatchDiagnostic(string clientRoot, string startBatch)
    {
        var diagnosticFolder = Path.Combine(clientRoot, "TaldeRio_Diagnose");
        Directory.CreateDirectory(diagnosticFolder);
        // Names have one-second resolution, so two starts within the same second write the same
        // file.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var diagnosticPath = Path.Combine(diagnosticFolder, "LauncherStart_" + timestamp + ".txt");

        var lines = new System.Text.StringBuilder()
            .AppendLine("TALDERIO LAUNCHER STARTDIAGNOSE")
            .AppendLine("=================================")
            .AppendLine($"Zeit:                 {DateTime.Now:dd.MM.yyyy HH:mm:ss}")
            .AppendLine($"ClientRoot:           {clientRoot}")
            .AppendLine($"Freindsstart.bat:     {startBatch}")
            .AppendLine($"Start-BAT vorhanden:  {File.Exists(startBatch)}")
            .AppendLine("Startmethode:         Freindsstart.bat");
        File.WriteAllText(diagnosticPath, lines.ToString(), System.Text.Encoding.UTF8);
    }
}
