/*
 * Contract for listing, reading, creating, updating and deleting live screen configurations, each
 * addressed by a Guid id.
 */
namespace TorvaVia.Core.LiveScreens;

public interface ILiveScreenConfigurationStore {
    Task<List<LiveScreenConfiguration>> GetLiveScreenConfigurations();

    Task<LiveScreenConfiguration> GetLiveScreenConfigurationById(Guid id);

    Task CreateLiveScreenConfiguration(LiveScreenConfiguration config);

    Task UpdateLiveScreenConfiguration(LiveScreenConfiguration config);

    Task DeleteLiveScreenConfiguration(Guid id);
}
