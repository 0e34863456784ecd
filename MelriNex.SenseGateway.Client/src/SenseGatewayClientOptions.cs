/*
 * Settings for the gateway client; the hub address is derived from BaseUri.
 */
namespace MelriNex.SenseGateway.Client;

public class SenseGatewayClientOptions
{
    public required Uri BaseUri { get; set; }

    public string SignalRHubUri
    {
        get => $"{new Uri(BaseUri, "live-value-hub")}";
    }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
