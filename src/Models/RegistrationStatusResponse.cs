namespace TaldeRio.Launcher.Models;

public sealed class RegistrationStatusResponse
{
    public string RegistrationId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
