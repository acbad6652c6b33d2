/*
 * Reports whether a web portal answers HTTP by probing its /api/health endpoint and its root page,
 * preferring the health result. Each success stamps this instance's last-success time, so a later
 * failed check can still report online for a short grace window. The HTTP client is static and
 * shared by all instances.
 */
namespace TaldeRio.Launcher.Services;

public sealed class BugPortalStatusService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    private readonly static TimeSpan LastSuccessWindow = TimeSpan.FromSeconds(45);

    private DateTime _lastSuccessUtc = DateTime.MinValue;

    public async Task<bool> CheckAsync(string? portalUrl)
    {
        // Whitespace and trailing slashes are stripped before parsing; anything that is not
        // absolute http or https returns false without consulting the grace window.
        if (!Uri.TryCreate(portalUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        var pageUri = new Uri(uri.ToString().TrimEnd('/') + "/");
        var healthUri = new Uri(uri.ToString().TrimEnd('/') + "/api/health");
        var healthTask = IsReachableAsync(healthUri);
        var pageTask = IsReachableAsync(pageUri);
        // Both probes run at the same time, so a check waits for at most about one 8-second
        // timeout instead of two.
        await Task.WhenAll(healthTask, pageTask);

        var reachable = await healthTask;
        if (!reachable)
            reachable = await pageTask;

        if (reachable)
        {
            _lastSuccessUtc = DateTime.UtcNow;
            return true;
        }

        // Ein kurzzeitiger Aussetzer am leichten GET-Endpunkt darf kein falsches
        // Offline-Signal werden. Nach einem Erfolg gilt das Portal deshalb
        // bis zu 45 s weiter als erreichbar; danach wird ein echter Ausfall gemeldet.
        return DateTime.UtcNow - _lastSuccessUtc <= LastSuccessWindow;
    }

    private static async Task<bool> IsReachableAsync(Uri uri)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Only the headers are awaited, so the body is never read. Any 2xx or 3xx status
            // counts as reachable, and any exception, including the timeout, counts as
            // unreachable.
            using var response = await Http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead);
            return (int)response.StatusCode is >= 200 and < 400;
        }
        catch
        {
            return false;
        }
    }
}
