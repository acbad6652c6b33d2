// STAND-IN for the TaldeRio platform server (and, on another port, the bug portal): not the real
// server. It serves only the routes and JSON that the launcher's services read, computed from a data
// folder and from its requests. Registrations and used codes live in memory.
//
// dotnet run --project stubs/PlatformServer -- --urls http://127.0.0.1:8188 --data <folder>
//
// <folder>: settings.json (StubSettings below), content.json (a LauncherContentDocument), assets/
// (launcher assets), launcher/ (launcher update files), patch/ (client patch files), client.zip.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TaldeRio.Launcher.Models;
using TaldeRio.Launcher.Services;

var app = WebApplication.CreateBuilder(args).Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? "data");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var registrations = new ConcurrentDictionary<string, Registration>();
var usedCodes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var probe = new PlatformApiService();

T? ReadJson<T>(string name) where T : class
{
    var path = Path.Combine(data, name);
    return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) : null;
}

StubSettings Settings() => ReadJson<StubSettings>("settings.json") ?? new StubSettings();

app.MapGet("/", () => "TaldeRio platform stand-in");
app.MapGet("/api/health", () => Results.Ok());

app.MapGet("/api/launcher/content", () =>
    ReadJson<LauncherContentDocument>("content.json") is { } content ? Results.Ok(content) : Results.NotFound());
app.MapGet("/api/launcher/assets/{name}", (string name) => ServeFile(Path.Combine(data, "assets"), Path.GetFileName(name)));

app.MapPost("/api/registrations", (RegistrationRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.UserName))
        return Results.BadRequest(new RegistrationResponse { Status = "Rejected", Message = "Der Benutzername fehlt." });
    var id = Guid.NewGuid().ToString("N");
    registrations[id] = new Registration(request.UserName.Trim(), "Pending");
    return Results.Ok(new RegistrationResponse
    {
        RegistrationId = id, Status = "Pending", Message = "Die Registrierung wartet auf Freigabe."
    });
});

app.MapGet("/api/registrations/{id}", (string id) => registrations.TryGetValue(id, out var registration)
    ? Results.Ok(new RegistrationStatusResponse
    {
        RegistrationId = id, Status = registration.Status, Message = $"{registration.UserName}: {registration.Status}"
    })
    : Results.NotFound());

app.MapPost("/api/activation/redeem", (ActivationRedeemRequest request) =>
{
    var code = request.Code.Trim();
    var userName = request.UserName.Trim();
    if (!Settings().ActivationCodes.Contains(code, StringComparer.OrdinalIgnoreCase) || !usedCodes.TryAdd(code, userName))
        return Results.BadRequest(new ActivationRedeemResponse { Message = "Der Code ist unbekannt oder bereits eingelöst." });
    foreach (var (id, registration) in registrations)
    {
        if (registration.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase))
            registrations[id] = registration with { Status = "Approved" };
    }
    return Results.Ok(new ActivationRedeemResponse { Success = true, Message = $"Der Code wurde für {userName} eingelöst." });
});

app.MapGet("/api/server/status", async () =>
{
    var settings = Settings();
    return new
    {
        Platform = true,
        Login = await probe.ProbeTcpAsync(settings.ServerHost, settings.LoginServerPort),
        Chat = await probe.ProbeTcpAsync(settings.ServerHost, settings.ChatServerPort),
        Game = await probe.ProbeTcpAsync(settings.ServerHost, settings.GameServerPort),
        CheckedUtc = DateTime.UtcNow
    };
});

app.MapGet("/launcher/update/manifest", () =>
{
    var files = Scan(Path.Combine(data, "launcher"));
    return new LauncherUpdateManifest
    {
        Version = Settings().LauncherVersion, CreatedUtc = DateTime.UtcNow, FileCount = files.Count,
        TotalBytes = files.Sum(file => file.Size),
        Files = files.Select(file => new LauncherUpdateFile { Path = file.Path, Size = file.Size, Sha256 = file.Sha256 }).ToList()
    };
});
app.MapGet("/launcher/update/files/{**path}", (string path) => ServeFile(Path.Combine(data, "launcher"), path));

app.MapGet("/client/patch/manifest", () =>
{
    var settings = Settings();
    var files = Scan(Path.Combine(data, "patch"));
    return new ClientPatchManifest
    {
        Version = settings.ClientPatchVersion, CreatedUtc = DateTime.UtcNow, FileCount = files.Count,
        TotalBytes = files.Sum(file => file.Size), InstalledMarker = settings.InstalledMarker,
        Files = files.Select(file => new ClientPatchManifestFile { Path = file.Path, Size = file.Size, Sha256 = file.Sha256, ChangeType = "Modified" })
            .Concat(settings.DeletedClientFiles.Select(path => new ClientPatchManifestFile { Path = path, ChangeType = "Deleted" }))
            .ToList()
    };
});
app.MapGet("/client/patch/files/{**path}", (string path) => ServeFile(Path.Combine(data, "patch"), path));

var package = Path.Combine(data, "client.zip");
app.MapGet("/client/manifest", () =>
{
    if (!File.Exists(package))
        return Results.NotFound();
    var settings = Settings();
    using var archive = ZipFile.OpenRead(package);
    return Results.Ok(new
    {
        settings.ClientVersion,
        PackageSizeBytes = new FileInfo(package).Length,
        PackageSha256 = Sha256(package),
        FileCount = archive.Entries.Count(entry => entry.Name.Length > 0),
        UncompressedSizeBytes = archive.Entries.Sum(entry => entry.Length),
        settings.InstalledMarker
    });
});
app.MapGet("/client/package", () => ServeFile(data, "client.zip"));

app.Run();

static IResult ServeFile(string root, string relative)
{
    var path = Path.GetFullPath(Path.Combine(root, relative));
    return path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path)
        ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
}

static List<(string Path, long Size, string Sha256)> Scan(string root) => !Directory.Exists(root)
    ? new()
    : Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
        .Select(file => (Path.GetRelativePath(root, file).Replace('\\', '/'), new FileInfo(file).Length, Sha256(file)))
        .ToList();

static string Sha256(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}

sealed record Registration(string UserName, string Status);

sealed class StubSettings
{
    public string LauncherVersion { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string ClientPatchVersion { get; set; } = "";
    public string InstalledMarker { get; set; } = "bin32/garvazo.bin";
    public List<string> ActivationCodes { get; set; } = new();
    public List<string> DeletedClientFiles { get; set; } = new();
    public string ServerHost { get; set; } = "127.0.0.1";
    public int LoginServerPort { get; set; } = 2206;
    public int ChatServerPort { get; set; } = 10341;
    public int GameServerPort { get; set; } = 7877;
}
