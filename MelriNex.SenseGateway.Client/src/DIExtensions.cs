/*
 * Registers the gateway client for dependency injection. Options come from the caller's delegate,
 * a named HttpClient reads its base address and timeout from them, and ISenseGatewayClient
 * resolves transiently.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MelriNex.SenseGateway.Client;

public static class DIExtensions
{
    public static IServiceCollection AddSenseGatewayClient(this IServiceCollection services, Action<SenseGatewayClientOptions> configureAction)
    {
        services.Configure(configureAction);

        // The name must match the one SenseGatewayClient.GetClient passes to CreateClient.
        services.AddHttpClient(nameof(SenseGatewayClient), (serviceProvider, httpClient) =>
        {
            var options = serviceProvider.GetRequiredService<IOptions<SenseGatewayClientOptions>>().Value;
            httpClient.BaseAddress = options.BaseUri;
            httpClient.Timeout = options.Timeout;
        });
        services.AddTransient<ISenseGatewayClient, SenseGatewayClient>();
        return services;
    }
}
