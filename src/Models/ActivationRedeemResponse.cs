namespace TaldeRio.Launcher.Models;

public sealed class ActivationRedeemResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
