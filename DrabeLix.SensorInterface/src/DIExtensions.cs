using Microsoft.Extensions.DependencyInjection;

namespace DrabeLix.SensorInterface;

public static class DIExtensions
{
    /// <summary>Add the <see cref="ISensorDiscovery"/> implementation required
    /// to discover sensors attached to the system.</summary>
    public static IServiceCollection AddDrabeLixSensorInterface(
        this IServiceCollection services)
    {
        // Registered as a singleton, so every consumer resolving ISensorDiscovery shares one
        // discovery instance for the container's lifetime.
        services.AddSingleton<ISensorDiscovery, SensorDiscovery>();
        // Returns the same collection so registrations can be chained.
        return services;
    }
}
