namespace TaldeRio.Launcher.Models;

public sealed class ActivationRedeemRequest
{
    public string Code { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}
