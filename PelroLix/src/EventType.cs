namespace PelroLix;

/// <summary>
/// Contains all known event types in PelroLix standard.
/// </summary>
public enum EventType
{
    /// <summary>
    /// Values are stored and exchanged as numbers, so existing numbers must not change.
    /// </summary>
    MeasurementClosed = 0,
    MeasurementReopened = 1,
    RecordingStarted = 2,
    RecordingStopped = 3,
    OffsetsChanged = 4,
    ValueProfileChanged = 5,
    UserEvent = 6,
    LevelerSettingsChanged = 7,
    LevelerBypassChanged = 8,
    MeasurementCreated = 9,
    MeasurementActivated = 10,
    ExcludedRangesChanged = 11,
}
