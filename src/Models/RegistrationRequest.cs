namespace TaldeRio.Launcher.Models;

public sealed class RegistrationRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
