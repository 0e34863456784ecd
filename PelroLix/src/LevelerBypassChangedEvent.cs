/*
 * Event for a leveler bypass change; it carries a single Bypass flag and no old value.
 */
namespace PelroLix;

public record LevelerBypassChangedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    bool Bypass
) : Event(Timestamp, MeasurementEventId, EventType.LevelerBypassChanged);
