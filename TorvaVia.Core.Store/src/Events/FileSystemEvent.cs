using PelroLix;
using EventType = PelroLix.EventType;

namespace TorvaVia.Core.Store.Events;

internal record FileSystemEvent(DateTimeOffset Timestamp, EventType EventType)
{
    // Required to be able to deserialize old json files
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public FileSystemEventOrigin? Origin { get; init; }

    // Required to be able to deserialize old json files
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int? Id { get; init; }

    public virtual Event ToDomain(int measurementEventId) => new(Timestamp, measurementEventId, EventType);

    public static FileSystemEvent FromDomain(Event domain) => new(domain.Timestamp, domain.EventType);
}
