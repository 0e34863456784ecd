using Microsoft.Extensions.DependencyInjection;
using DrabeLix.LevelerInterface.Network;

namespace DrabeLix.LevelerInterface;

public static class DIExtensions
{
    /// <summary>Add the <see cref="ILevelerDiscovery"/> and <see cref="ILevelerNetworkDiscovery"/>
    /// implementations required to find levelers on USB and on the network.</summary>
    public static IServiceCollection AddDrabeLixLevelerInterface(
        this IServiceCollection services)
    {
        services.AddSingleton<ILevelerDiscovery, LevelerDiscovery>();
        services.AddSingleton<ILevelerNetworkDiscovery, LevelerNetworkDiscovery>();
        return services;
    }
}
