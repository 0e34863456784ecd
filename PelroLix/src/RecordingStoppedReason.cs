namespace PelroLix;

/// <summary>
/// The reason for the end of the recording.
/// </summary>
public enum RecordingStoppedReason
{
    /// <summary>
    /// The recording was stopped by the user.
    /// </summary>
    UserInitiated = 0,

    /// <summary>
    /// The sensor was disconnected.
    /// </summary>
    SensorDisconnected = 1,

    /// <summary>
    /// The Pc went to sleep while there was an active recording.
    /// </summary>
    SleepDetected = 2,

    /// <summary>
    /// When starting FENLEDEX, a recording was detected which was not properly ended.
    /// </summary>
    SoftwareShutDown = 3,
}
