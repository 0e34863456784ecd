/*
 * Stored form of a change to leveler settings, with optional old and new settings and three
 * optional line offsets. It converts to the domain event, which also takes a measurement event id,
 * and back again without that id.
 */
using PelroLix;
using TorvaVia.Core.Store.Measurements;

namespace TorvaVia.Core.Store.Events;

internal record FileSystemLevelerSettingsChangedEvent(DateTimeOffset Timestamp, FileSystemLevelerSettings? Old, FileSystemLevelerSettings? New, decimal? LineOffsetCapturedAtDbA, decimal? LineOffsetCapturedAtDbC, decimal? LineOffsetCapturedAtDbZ)
    : FileSystemEvent(Timestamp, EventType.LevelerSettingsChanged)
{
    public LevelerSettingsChangedEvent ToDomain(int measurementEventId) => new(
        Timestamp,
        measurementEventId,
        Old?.ToDomain(),
        New?.ToDomain(),
        LineOffsetCapturedAtDbA,
        LineOffsetCapturedAtDbC,
        LineOffsetCapturedAtDbZ
    );

    /// <summary>
    /// A null Old or New stays null in both directions, so a change from or to no settings survives
    /// the round trip. The three offsets are copied as they are, nulls included.
    /// </summary>
    public static FileSystemLevelerSettingsChangedEvent FromDomain(LevelerSettingsChangedEvent domain) => new(
        domain.Timestamp,
        domain.Old is not null ? FileSystemLevelerSettings.FromDomain(domain.Old): null,
        domain.New is not null ? FileSystemLevelerSettings.FromDomain(domain.New): null,
        domain.LineOffsetCapturedAtDbA,
        domain.LineOffsetCapturedAtDbC,
        domain.LineOffsetCapturedAtDbZ
    );
}
