namespace PelroLix;

/// <summary>
/// Identifies the origin of an event — either an automatic process or a specific user, including
/// the user's identifier and display name when applicable.
/// </summary>
/// <param name="Kind">Whether the origin is automatic or from a user.</param>
/// <param name="UserId">The unique identifier of the user who triggered the event; null for automatic events.</param>
/// <param name="UserName">The display name of the user who triggered the event; null for automatic events.</param>
public record EventOrigin(EventOriginKind Kind, string? UserId, string? UserName);

/// <summary>
/// Base record representing a timestamped event associated with a measurement.
/// All event types derive from this base and carry the timestamp, measurement association,
/// event type discriminator, and origin information.
/// </summary>
/// <param name="Timestamp">The timestamp of the event.</param>
/// <param name="MeasurementEventId">The event identifier used to associate the event with a measurement's timeline.</param>
/// <param name="EventType">The type discriminator for this event, indicating what kind of event was recorded.</param>
public record Event(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    EventType EventType)
{
    /// <summary>
    /// Gets the origin of this event, indicating whether it was initiated by a user or automatically by a process.
    /// </summary>
    public EventOrigin? Origin { get; init; }
}

/// <summary>
/// Represents an event indicating a measurement recording session has started.
/// Carries the reason the recording was initiated (manual or trigger-based).
/// </summary>
/// <param name="Timestamp">The timestamp when recording started.</param>
/// <param name="MeasurementEventId">The event identifier used to associate the event with a measurement's timeline.</param>
/// <param name="Reason">The reason the recording was initiated (Manual or Trigger).</param>
public record RecordingStartedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    RecordingStartedReason Reason) : Event(Timestamp, MeasurementEventId, PelroLix.EventType.RecordingStarted);

/// <summary>
/// Represents an event indicating a measurement recording session has stopped.
/// Carries the reason the recording was terminated (manual, trigger, or absence of data).
/// </summary>
/// <param name="Timestamp">The timestamp when recording stopped.</param>
/// <param name="MeasurementEventId">The event identifier used to associate the event with a measurement's timeline.</param>
/// <param name="Reason">The reason the recording was terminated (Manual, Trigger, or Absent_Data).</param>
public record RecordingStoppedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    RecordingStoppedReason Reason) : Event(Timestamp, MeasurementEventId, PelroLix.EventType.RecordingStopped);
