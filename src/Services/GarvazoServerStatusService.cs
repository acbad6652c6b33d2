/*
 * Polls a platform's live status endpoint and reduces its login, chat and game flags to a record.
 * Every failure, including a blank URL, the 5-second timeout or cancellation, yields all three as
 * offline.
 */
using System.Net.Http.Json;

namespace TaldeRio.Launcher.Services;

public sealed record GarvazoServerStatus(bool LoginOnline, bool ChatOnline, bool GameOnline)
{
    /// <summary>
    /// Counts 0 to 3 services as online; IsOnline requires all three.
    /// </summary>
    public int OnlineCount =>
        (LoginOnline ? 1 : 0) + (ChatOnline ? 1 : 0) + (GameOnline ? 1 : 0);

    public bool IsOnline => LoginOnline && ChatOnline && GameOnline;
}

public sealed class GarvazoServerStatusService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public async Task<GarvazoServerStatus> CheckAsync(
        string platformBaseUrl,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(platformBaseUrl))
            return new GarvazoServerStatus(false, false, false);

        try
        {
            // The millisecond timestamp makes each request URL unique, so caches along the way
            // cannot return an old status.
            var url = platformBaseUrl.Trim().TrimEnd('/') +
                      "/api/server/status?ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var response = await Http.GetFromJsonAsync<LiveServerStatusResponse>(
                url,
                cancellationToken);

            // A JSON body of null also counts as all offline.
            return response is null
                ? new GarvazoServerStatus(false, false, false)
                : new GarvazoServerStatus(response.Login, response.Chat, response.Game);
        }
        catch
        {
            return new GarvazoServerStatus(false, false, false);
        }
    }

    private sealed class LiveServerStatusResponse
    {
        public bool Platform { get; set; }
        public bool Login { get; set; }
        public bool Chat { get; set; }
        public bool Game { get; set; }
        public DateTime CheckedUtc { get; set; }
    }
}
