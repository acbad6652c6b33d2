/*
 * Root object that GetLauncherContentAsync reads from JSON: hero images with their rotation
 * interval, event, news, maintenance notice and branding; nested objects and lists start non-null.
 */
namespace TaldeRio.Launcher.Models;

/// <summary>
/// Server-seitig editierbarer Inhalt des Launchers.
/// </summary>
public sealed class LauncherContentDocument
{
    public int Version { get; set; } = 1;
    public DateTime UpdatedUtc { get; set; }
    public List<string> HeroImages { get; set; } = new();
    public int HeroRotationSeconds { get; set; } = 20;
    public LauncherEventContent Event { get; set; } = new();
    public List<LauncherNewsContent> News { get; set; } = new();
    public LauncherMaintenanceContent Maintenance { get; set; } = new();
    public LauncherBrandingContent Branding { get; set; } = new();
}
