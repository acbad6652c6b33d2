/*
 * Holds the launcher's stored settings with their defaults: client path and start behaviour,
 * server profiles with host and port, service ports, language and extra arguments, theme colours,
 * service URLs, patch checking, and registration, approval and saved-login state.
 */
namespace TaldeRio.Launcher.Models;

public sealed class LauncherConfiguration
{
    public string ClientPath { get; set; } = string.Empty;
    public bool CloseLauncherAfterStart { get; set; }
    /// <summary>
    /// ActiveProfile defaults to LIVE, and the Home, Test and Live host and port pairs all default
    /// to one and the same endpoint.
    /// </summary>
    public string ActiveProfile { get; set; } = "LIVE";
    public string HomeHost { get; set; } = "203.0.113.10";
    public int HomePort { get; set; } = 2206;
    public string TestHost { get; set; } = "203.0.113.10";
    public int TestPort { get; set; } = 2206;
    public string LiveHost { get; set; } = "203.0.113.10";
    public int LivePort { get; set; } = 2206;
    public int LoginServerPort { get; set; } = 2206;
    public int ChatServerPort { get; set; } = 10341;
    public int GameServerPort { get; set; } = 7877;
    public string Language { get; set; } = "deu";
    public string ExtraArguments { get; set; } = string.Empty;
    public bool PreventDuplicateClientStart { get; set; } = true;

    /// <summary>
    /// Theme colours are stored as hex strings in #RRGGBB form.
    /// </summary>
    public string ThemeBackground { get; set; } = "#0B1018";
    public string ThemePanel { get; set; } = "#141D2A";
    public string ThemePanelSecondary { get; set; } = "#1A2636";
    public string ThemeText { get; set; } = "#F4F7FB";
    public string ThemeMutedText { get; set; } = "#9AA8BA";
    public string ThemeAccent { get; set; } = "#18B8D9";
    public string PlatformApiUrl { get; set; } = "http://203.0.113.10:8188";
    public string BugPortalUrl { get; set; } = "http://203.0.113.10:3000";
    public string HomePublicAddress { get; set; } = "";
    /// <summary>
    /// This 9-second default differs from the 20-second default in LauncherContentDocument.
    /// </summary>
    public int HeroRotationSeconds { get; set; } = 9;
    public string ClientPackageUrl { get; set; } = "";
    public string ClientPatchManifestUrl { get; set; } = "http://203.0.113.10:8188/client/patch/manifest";
    public bool CheckClientPatchesBeforeStart { get; set; } = true;
    public string RegistrationId { get; set; } = string.Empty;
    public string RegisteredUserName { get; set; } = string.Empty;
    /// <summary>
    /// Approval before start is required by default, and ApprovalCached starts out false.
    /// </summary>
    public bool RequireApprovalBeforeStart { get; set; } = true;
    public bool ApprovalCached { get; set; }
    public string ApprovedUserName { get; set; } = string.Empty;
    public string ProtectedPassword { get; set; } = string.Empty;
    public bool RememberPassword { get; set; }
}
