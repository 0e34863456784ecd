/*
 * Event pairing the old and new ValueProfile of a measurement event when it changes.
 */
namespace PelroLix;

public record ValueProfileChangedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    ValueProfile Old,
    ValueProfile New
) : Event(Timestamp, MeasurementEventId, EventType.ValueProfileChanged);
