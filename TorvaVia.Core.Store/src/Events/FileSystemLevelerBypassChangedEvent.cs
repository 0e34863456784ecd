using PelroLix;

namespace TorvaVia.Core.Store.Events;

/// <summary>
/// Persisted form of a leveler bypass toggle; the parameter name bypass is also its JSON property
/// name.
/// </summary>
internal record FileSystemLevelerBypassChangedEvent(DateTimeOffset Timestamp, bool bypass)
    : FileSystemEvent(Timestamp, EventType.LevelerBypassChanged)
{
    /// <summary>
    /// The measurement event id comes from the caller because this record does not store it.
    /// </summary>
    public LevelerBypassChangedEvent ToDomain(int measurementEventId) => new(
        Timestamp,
        measurementEventId,
        bypass
    );

    public static FileSystemLevelerBypassChangedEvent FromDomain(LevelerBypassChangedEvent domain) => new(
        domain.Timestamp,
        domain.Bypass
    );
}
