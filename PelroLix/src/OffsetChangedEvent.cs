/*
 * Event pairing the Offsets before and after a change for one measurement event.
 */
namespace PelroLix;

public record OffsetChangedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    Offsets Old,
    Offsets New
) : Event(Timestamp, MeasurementEventId, EventType.OffsetsChanged);
