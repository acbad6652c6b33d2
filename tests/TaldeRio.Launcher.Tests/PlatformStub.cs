/*
 * Runs the launcher tests against a real platform server process and a local login listener, all
 * set up once per test collection. The constructor builds a data folder with settings, content,
 * patch files and a client zip, then starts the server with `dotnet`, passing that folder and a
 * free loopback URL. It then polls the health endpoint until the server answers. The settings it
 * writes tie the login port to the open `LoginServer` and the chat and game ports to `ClosedPort`,
 * so status checks see exactly one port online. `Dispose` ends the server and the listener and
 * removes every file the fixture made.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TaldeRio.Launcher.Tests;

/// <summary>
/// All test classes marked with this collection name share one `PlatformStub` instance, created
/// before the first test and disposed after the last.
/// </summary>
[CollectionDefinition(Name)]
public sealed class PlatformCollection : ICollectionFixture<PlatformStub>
{
    public const string Name = "platform";
}

/// <summary>
/// Starts the platform stand-in from stubs/PlatformServer on a free loopback port with a data folder
/// made here, and points LocalApplicationData at a temporary folder. One login port listens; the
/// chat and game ports are closed.
/// </summary>
public sealed class PlatformStub : IDisposable
{
    private readonly Process _server;

    public PlatformStub()
    {
        // Property initializers run before this body, so `Root` already exists here; on Unix-like
        // systems .NET reads `XDG_DATA_HOME` to resolve `LocalApplicationData`.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        // The listener must start before `LoginPort` is read below, because the operating system
        // assigns the port only when it starts.
        LoginServer.Start();
        Write("settings.json", JsonSerializer.Serialize(new
        {
            LauncherVersion = "4.6.5.0", ClientVersion = "4.6", ClientPatchVersion = "P2",
            ActivationCodes = new[] { "CODE-1" }, DeletedClientFiles = new[] { "old.dat" },
            LoginServerPort = LoginPort, ChatServerPort = ClosedPort, GameServerPort = ClosedPort
        }));
        Write("content.json", JsonSerializer.Serialize(new
        {
            HeroImages = new[] { "hero.png" }, HeroRotationSeconds = 5, Event = new { Title = "Winterfest" },
            News = new[] { new { Title = "Patch P2", Text = "Neu" } }, Maintenance = new { Enabled = true, Message = "Wartung" }
        }));
        Write("assets/hero.png", "hero");
        Write("launcher/TaldeRio.Launcher.exe", "exe");
        Write("patch/bin32/garvazo.bin", "bin P2");
        Write("patch/data/new.dat", "neu");
        // The zip holds two entries, one a 500-character file, and its bytes are kept in
        // `ClientZip` so tests can compare downloads with it.
        using (var zip = ZipFile.Open(Path.Combine(Data, "client.zip"), ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[] { ("bin32/garvazo.bin", "bin"), ("data/a.dat", new string('a', 500)) })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        ClientZip = File.ReadAllBytes(Path.Combine(Data, "client.zip"));

        Url = $"http://127.0.0.1:{FreePort()}";
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it finds the folder that contains `stubs`.
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs")))
            repository = repository.Parent!;
        // Uses the same build configuration, such as Debug or Release, as the test assembly to
        // find the server DLL.
        var configuration = typeof(PlatformStub).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(repository.FullName, "stubs", "PlatformServer", "bin", configuration, "net10.0", "PlatformServer.dll"));
        foreach (var argument in new[] { "--urls", Url, "--data", Data })
            start.ArgumentList.Add(argument);
        // The double underscores map to the `Logging:LogLevel:Default` configuration key, which
        // keeps server output down to warnings.
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _server = Process.Start(start)!;

        using var http = new HttpClient();
        // With 150 retries at 200 ms each, the server has about 30 seconds to come up. After that,
        // or once the process exits, the filter fails and the exception ends the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Blocking on `.Result` wraps connection errors in an `AggregateException`, which
                // is why that type is caught.
                if (http.GetAsync(Url + "/api/health").Result.IsSuccessStatusCode)
                    break;
            }
            catch (AggregateException) when (attempt < 150 && !_server.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("talderio-tests-").FullName;
    public string Data => Path.Combine(Root, "data");
    public string Url { get; }
    public TcpListener LoginServer { get; } = new(IPAddress.Loopback, 0);
    public int LoginPort => ((IPEndPoint)LoginServer.LocalEndpoint).Port;
    /// <summary>
    /// Bound and then released at once, so nothing is listening on this port when the tests use it.
    /// </summary>
    public int ClosedPort { get; } = FreePort();
    public byte[] ClientZip { get; }

    public string PartialDownload => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaldeRio", "Launcher", "Downloads", "TaldeRio_Client.zip.part");

    /// <summary>
    /// Paths are relative to `Data` unless another root is given, and missing parent folders are
    /// created first.
    /// </summary>
    public void Write(string relativePath, string text, string? root = null)
    {
        var path = Path.Combine(root ?? Data, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Kills the whole server process tree before deleting `Root`, so the data folder is no longer
    /// in use.
    /// </summary>
    public void Dispose()
    {
        _server.Kill(true);
        LoginServer.Stop();
        Directory.Delete(Root, true);
    }
}

/// <summary>Records progress reports as they come, unlike Progress&lt;T&gt;, which posts them later.</summary>
public sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    public void Report(T value) => Items.Add(value);
}
