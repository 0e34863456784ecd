/*
 * Event carrying free text attached to a measurement event at its Timestamp.
 */
namespace PelroLix;

public record UserEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    string Text
) : Event(Timestamp, MeasurementEventId, EventType.UserEvent);
