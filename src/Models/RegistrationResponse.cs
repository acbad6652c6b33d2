namespace TaldeRio.Launcher.Models;

public sealed class RegistrationResponse
{
    public string RegistrationId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
