/*
 * Keeps live screen configurations in a JSON file through the generic JsonFileStore base. The
 * overrides give the base the mapping to and from FileSystemLiveScreenConfiguration, and the Id
 * used as each item's key. The public methods pass straight through to the base's GetAll, Get,
 * Create, Update and Delete.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using TorvaVia.Core.LiveScreens;

namespace TorvaVia.Core.Store.LiveScreens;

/// <summary>
/// File-based implementation persisting LiveScreenConfiguration objects to "liveScreenConfigs.json".
/// </summary>
internal class LiveScreenConfigurationStore : JsonFileStore<LiveScreenConfiguration, FileSystemLiveScreenConfiguration>, ILiveScreenConfigurationStore
{
    public LiveScreenConfigurationStore(IFileSystem fileSystem, ILoggerFactory loggerFactory)
        : base(fileSystem, "liveScreenConfigs.json", loggerFactory)
    {
    }

    public async Task<List<LiveScreenConfiguration>> GetLiveScreenConfigurations()
    {
        // Retrieve all items via generic GetAll then apply a deterministic ordering
        var all = await GetAll();
        // Items sharing a SortOrder are ordered by Name. LINQ ordering is stable, so full ties
        // keep GetAll's order.
        return all.OrderBy(x => x.SortOrder)
                  .ThenBy(x => x.Name)
                  .ToList();
    }

    public async Task<LiveScreenConfiguration?> GetLiveScreenConfigurationById(Guid id)
    {
        return await Get(id);
    }

    public async Task CreateLiveScreenConfiguration(LiveScreenConfiguration config)
    {
        await Create(config);
    }

    public async Task UpdateLiveScreenConfiguration(LiveScreenConfiguration config)
    {
        await Update(config);
    }

    public async Task DeleteLiveScreenConfiguration(Guid id)
    {
        // Deleting an unknown id is reported by the base as an error rather than ignored.
        await Delete(id, throwIfNotFound: true);
    }

    public override LiveScreenConfiguration ToDomain(FileSystemLiveScreenConfiguration item) => item.ToDomain();

    public override FileSystemLiveScreenConfiguration FromDomain(LiveScreenConfiguration item) => FileSystemLiveScreenConfiguration.FromDomain(item);

    public override Guid GetIdentifier(LiveScreenConfiguration item) => item.Id;
}
