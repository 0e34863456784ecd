using PelroLix;
using TorvaVia.Core.Store.Measurements;

namespace TorvaVia.Core.Store.Events;

internal record FileSystemExcludedRangesChangedEvent(DateTimeOffset Timestamp, List<FileSystemExcludedRange> Old, List<FileSystemExcludedRange> New)
    : FileSystemEvent(Timestamp, EventType.ExcludedRangesChanged)
{
    /// <summary>
    /// ToList builds new lists, so the domain event shares no list with this record.
    /// </summary>
    public ExcludedRangesChangedEvent ToDomain(int measurementEventId) => new(
        Timestamp,
        measurementEventId,
        Old.Select(r => r.ToDomain()).ToList(),
        New.Select(r => r.ToDomain()).ToList()
    );

    public static FileSystemExcludedRangesChangedEvent FromDomain(ExcludedRangesChangedEvent domain) => new(
        domain.Timestamp,
        domain.Old.Select(FileSystemExcludedRange.FromDomain).ToList(),
        domain.New.Select(FileSystemExcludedRange.FromDomain).ToList()
    );
}
