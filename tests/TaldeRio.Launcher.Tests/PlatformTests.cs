/*
 * Exercises the launcher's platform, status, registration and update services against the shared
 * `PlatformStub` server. Each test reads the values that the stub's settings and content files
 * define and checks them through the public service calls. Tests in this class share one server,
 * so state such as a redeemed activation code persists across them.
 */
using TaldeRio.Launcher.Models;
using TaldeRio.Launcher.Services;
using Xunit;

namespace TaldeRio.Launcher.Tests;

[Collection(PlatformCollection.Name)]
public sealed class PlatformTests(PlatformStub stub)
{
    private readonly PlatformApiService _platform = new();

    /// <summary>
    /// Nothing listens on `ClosedPort`, so every request to this URL fails to connect.
    /// </summary>
    private string ClosedUrl => $"http://127.0.0.1:{stub.ClosedPort}";

    [Fact]
    public async Task Content_and_assets_come_from_the_platform_and_a_failed_download_keeps_the_cache()
    {
        // The trailing slash checks that a base URL ending in `/` still resolves the content
        // route.
        var content = await _platform.GetLauncherContentAsync(stub.Url + "/");
        Assert.Equal("Winterfest", content.Event.Title);
        Assert.True(content.Maintenance.Enabled);
        Assert.Equal("Patch P2", Assert.Single(content.News).Title);
        Assert.Equal(5, content.HeroRotationSeconds);

        var hero = await _platform.DownloadLauncherAssetAsync(stub.Url, content.HeroImages[0]);
        Assert.Equal("hero", File.ReadAllText(hero!));

        // A file placed next to the downloaded hero acts as a cached copy. When the server has no
        // `gone.png`, the service returns the cached path with its content unchanged. With no
        // cached `never.png`, it returns null.
        var cached = Path.Combine(Path.GetDirectoryName(hero)!, "gone.png");
        File.WriteAllText(cached, "alt");
        Assert.Equal(cached, await _platform.DownloadLauncherAssetAsync(stub.Url, "gone.png"));
        Assert.Equal("alt", File.ReadAllText(cached));
        Assert.Null(await _platform.DownloadLauncherAssetAsync(stub.Url, "never.png"));
    }

    [Fact]
    public async Task Server_status_shows_the_listening_port_online_and_a_down_platform_all_offline()
    {
        // Only the login port is listening, so the result is online, offline, offline.
        var status = await new GarvazoServerStatusService().CheckAsync(stub.Url);
        Assert.Equal((true, false, false), (status.LoginOnline, status.ChatOnline, status.GameOnline));
        // When the platform itself is unreachable, no server counts as online.
        Assert.Equal(0, (await new GarvazoServerStatusService().CheckAsync(ClosedUrl)).OnlineCount);

        Assert.True(await _platform.PingAsync(stub.Url));
        Assert.False(await _platform.PingAsync(ClosedUrl));
        Assert.True(await _platform.ProbeTcpAsync("127.0.0.1", stub.LoginPort));
        Assert.False(await _platform.ProbeTcpAsync("127.0.0.1", stub.ClosedPort));
        // 70000 is above the highest TCP port, 65535; the probe reports false instead of throwing.
        Assert.False(await _platform.ProbeTcpAsync("127.0.0.1", 70000));
    }

    [Fact]
    public async Task Bug_portal_is_up_a_non_http_url_is_not_and_one_instance_bridges_a_short_outage()
    {
        // The same instance is used for three checks: down first, then up, then down again. The
        // third check still reports true, so the earlier success carries over a brief failure.
        var portal = new BugPortalStatusService();
        Assert.False(await portal.CheckAsync(ClosedUrl));
        Assert.True(await portal.CheckAsync(stub.Url));
        Assert.True(await portal.CheckAsync(ClosedUrl));
        // A fresh instance rejects a non-HTTP scheme outright.
        Assert.False(await new BugPortalStatusService().CheckAsync("ftp://127.0.0.1/"));
    }

    [Fact]
    public async Task Registration_is_approved_by_redeeming_a_code_once()
    {
        // A new registration stays `Pending` until an activation code is redeemed for that user
        // name.
        var registration = await _platform.RegisterAsync(stub.Url, new RegistrationRequest { UserName = "Mira", Password = "geheim" });
        Assert.Equal("Pending", (await _platform.GetStatusAsync(stub.Url, registration.RegistrationId)).Status);

        Assert.True((await _platform.RedeemActivationCodeAsync(stub.Url, "CODE-1", "Mira")).Success);
        Assert.Equal("Approved", (await _platform.GetStatusAsync(stub.Url, registration.RegistrationId)).Status);

        // `CODE-1` is the only code in the settings, and a second redemption makes the service
        // throw with the server's message.
        var used = await Assert.ThrowsAsync<InvalidOperationException>(() => _platform.RedeemActivationCodeAsync(stub.Url, "CODE-1", "Mira"));
        Assert.Contains("bereits eingelöst", used.Message);
    }

    [Fact]
    public async Task An_unknown_registration_is_NotFound_and_an_empty_name_throws_the_server_message()
    {
        // An unknown ID yields a `NotFound` status rather than an exception.
        Assert.Equal("NotFound", (await _platform.GetStatusAsync(stub.Url, "unbekannt")).Status);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _platform.RegisterAsync(stub.Url, new RegistrationRequest { UserName = " " }));
        Assert.Contains("Der Benutzername fehlt.", error.Message);
    }

    [Fact]
    public async Task Launcher_update_version_comes_from_the_platform()
        => Assert.Equal("4.6.5.0", await new LauncherUpdateService().GetRemoteVersionAsync(stub.Url + "/", default));
}
