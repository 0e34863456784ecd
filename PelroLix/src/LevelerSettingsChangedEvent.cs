/*
 * Event pairing old and new leveler settings with three nullable captured line-offset values, one
 * each for dBA, dBC and dBZ.
 */
namespace PelroLix;

public record LevelerSettingsChangedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    LevelerSettings Old,
    LevelerSettings New,
    decimal? LineOffsetCapturedAtDbA,
    decimal? LineOffsetCapturedAtDbC,
    decimal? LineOffsetCapturedAtDbZ
) : Event(Timestamp, MeasurementEventId, EventType.LevelerSettingsChanged);
