/*
 * Registers the API's services with a dependency-injection container: the API and live data
 * provider as singletons, the data providers and handlers as transient.
 */
namespace TorvaVia.API;

public static class DIExtensions
{
    public static IServiceCollection AddTorvaViaAPI(this IServiceCollection services, bool addSwaggerToOuterContainer = false)
    {
        services
            .AddSingleton<ITorvaViaAPI, TorvaViaAPI>()
            .AddTransient<StateDataProvider>()
            .AddTransient<MeasurementsDataProvider>()
            .AddTransient<ActionHandler>()
            .AddTransient<ExternalLevelerHandler>()
            .AddTransient<LevelerSettingsHandler>()
            .AddSingleton<LiveDataProvider>();

        // Swagger services are added here only when the caller asks for them.
        if (addSwaggerToOuterContainer)
        {
            services.AddEndpointsApiExplorer()
                .AddSwaggerGen(TorvaViaAPI.SetupSwaggerGen);
        }

        return services;
    }
}
