namespace PelroLix;

/// <summary>
/// The reason for the start of the recording.
/// </summary>
public enum RecordingStartedReason
{
    /// <summary>
    /// The recording was initiated by the user.
    /// </summary>
    UserInitiated = 0,

    /// <summary>
    /// A previous recording with the same sensor was found which was not properly closed and is being resumed.
    /// </summary>
    SensorReconnected = 1,

    /// <summary>
    /// The recording was initiated by the (1-click) autonomous mode.
    /// </summary>
    AutonomousModeStarted = 2,
}
