/*
 * Wraps calls to the platform service for activation, registration, registration status and
 * launcher content, plus bare TCP reachability checks. Each URL is built by trimming the base
 * address and appending a fixed path. The JSON methods throw InvalidOperationException on a
 * non-success status, preferring the server's parsed message over the HTTP code. Content assets
 * are cached in a per-user folder, and an earlier cached copy is returned when a download fails or
 * arrives empty.
 */
using TaldeRio.Launcher.Models;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace TaldeRio.Launcher.Services;

/// <summary>
/// Client für den zentralen GARVAZO-Freunde-Plattformdienst.
/// </summary>
public sealed class PlatformApiService
{
    /// <summary>
    /// One client serves every HTTP call here, so its 15-second limit applies to each request; the
    /// TCP checks use their own shorter timeouts.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<ActivationRedeemResponse> RedeemActivationCodeAsync(string baseUrl, string code, string userName)
    {
        var response = await _http.PostAsJsonAsync(Normalize(baseUrl) + "/api/activation/redeem", new ActivationRedeemRequest
        {
            Code = code,
            UserName = userName
        });
        using (response)
        {
            ActivationRedeemResponse? result = null;
            // Parse errors are swallowed only for failed responses, so a non-JSON error page still
            // gets the HTTP-code message, while a malformed body on success throws from here.
            try { result = await response.Content.ReadFromJsonAsync<ActivationRedeemResponse>(); }
            catch when (!response.IsSuccessStatusCode) { }
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(result?.Message ?? $"Freischaltung fehlgeschlagen: HTTP {(int)response.StatusCode}");
            return result ?? throw new InvalidOperationException("Leere Antwort bei der Freischaltung.");
        }
    }

    public async Task<RegistrationResponse> RegisterAsync(string baseUrl, RegistrationRequest request)
    {
        string targetUrl = Normalize(baseUrl) + "/api/registrations";
        var response = await _http.PostAsJsonAsync(targetUrl, request);
        using (response)
        {
            string rawResponse = await response.Content.ReadAsStringAsync();
            RegistrationResponse? result = null;
            if (!string.IsNullOrWhiteSpace(rawResponse))
            {
                try
                {
                    result = System.Text.Json.JsonSerializer.Deserialize<RegistrationResponse>(rawResponse, new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
                catch
                {
                    // Die konkrete HTTP-Fehlermeldung wird unten gebildet.
                }
            }
            if (!response.IsSuccessStatusCode)
            {
                // The detail falls back from the parsed message to the raw body text, then to a
                // fixed notice when the body is blank, so non-JSON error bodies still appear in
                // the exception.
                string details = result?.Message;
                if (string.IsNullOrWhiteSpace(details)) details = string.IsNullOrWhiteSpace(rawResponse) ? "Keine Serverantwort." : rawResponse;
                throw new InvalidOperationException($"Registrierung fehlgeschlagen.\nZiel: {targetUrl}\nHTTP: {(int)response.StatusCode} {response.ReasonPhrase}\nAntwort: {details}");
            }
            return result ?? throw new InvalidOperationException($"Leere oder unlesbare Antwort vom Plattformdienst.\nZiel: {targetUrl}\nAntwort: {rawResponse}");
        }
    }

    public async Task<RegistrationStatusResponse> GetStatusAsync(string baseUrl, string registrationId)
    {
        var response = await _http.GetAsync(Normalize(baseUrl) + "/api/registrations/" + Uri.EscapeDataString(registrationId));
        using (response)
        {
            // A 404 comes back as a status object with Status NotFound rather than an exception,
            // so callers can treat a vanished registration as a state.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new RegistrationStatusResponse
                {
                    RegistrationId = registrationId,
                    Status = "NotFound",
                    Message = "Der alte Freigabeeintrag wurde im Plattformdienst nicht gefunden."
                };
            }
            RegistrationStatusResponse? result = null;
            try { result = await response.Content.ReadFromJsonAsync<RegistrationStatusResponse>(); }
            catch when (!response.IsSuccessStatusCode) { }
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(result?.Message ?? $"Statusprüfung fehlgeschlagen: HTTP {(int)response.StatusCode}");
            return result ?? throw new InvalidOperationException("Status konnte nicht geladen werden.");
        }
    }

    public async Task<bool> PingAsync(string baseUrl)
    {
        try
        {
            Uri uri = new(Normalize(baseUrl));
            int port = uri.IsDefaultPort ? (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80) : uri.Port;
            using TcpClient client = new();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
            // Only a TCP connection is attempted, no HTTP request, and any failure, including the
            // 3-second timeout or an unparsable URL, returns false.
            await client.ConnectAsync(uri.Host, port, timeout.Token);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prüft einen Login- oder Chat-Endpunkt per TCP-Socket. Der Test verwendet
    /// dieselbe Socket-Ebene wie die Spieleverbindung, sendet jedoch keinerlei
    /// Benutzerdaten und erzeugt dadurch keine Login- oder Chat-Anmeldung.
    /// </summary>
    public async Task<bool> ProbeTcpAsync(string host, int port, int timeoutSeconds = 2)
    {
        // Blank hosts and ports outside 1 to 65535 return false without opening a socket.
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) return false;
        try
        {
            using TcpClient client = new();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 10)));
            await client.ConnectAsync(host.Trim(), port, timeout.Token);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    public async Task<LauncherContentDocument> GetLauncherContentAsync(string baseUrl)
    {
        // The millisecond timestamp makes every request URL distinct; a JSON null body yields a
        // default document instead of null.
        var url = Normalize(baseUrl) + "/api/launcher/content?ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return await _http.GetFromJsonAsync<LauncherContentDocument>(url) ?? new LauncherContentDocument();
    }

    public async Task<string?> DownloadLauncherAssetAsync(string baseUrl, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var localRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeRio", "Launcher", "ContentCache");
        Directory.CreateDirectory(localRoot);
        // Only the final name component is kept, so a value like sub/logo.png is stored and
        // requested as logo.png directly in the cache folder.
        var safeName = Path.GetFileName(fileName);
        var destination = Path.Combine(localRoot, safeName);
        var url = Normalize(baseUrl) + "/api/launcher/assets/" + Uri.EscapeDataString(safeName) + "?ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var response = await _http.GetAsync(url);
        // On an error status the previously cached file is returned if present, otherwise null.
        if (!response.IsSuccessStatusCode) return File.Exists(destination) ? destination : null;
        // Writing into a .tmp file and moving it over the destination afterwards leaves an
        // existing cached copy untouched until a complete, non-empty file has arrived.
        var temporary = destination + ".tmp";
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = File.Create(temporary)) await input.CopyToAsync(output);
        if (new FileInfo(temporary).Length == 0)
        {
            File.Delete(temporary);
            return File.Exists(destination) ? destination : null;
        }
        File.Move(temporary, destination, true);
        return destination;
    }

    private static string Normalize(string value) => value.Trim().TrimEnd('/');
}
