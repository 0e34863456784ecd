namespace PelroLix;

/// <summary>
/// Tells, where the event originally occurred.
/// </summary>
public enum EventOriginKind
{
    /// <summary>
    /// Represents the local system (on the measurement data processing device).
    /// </summary>
    Local = 0,

    /// <summary>
    /// Represents the data exchange API.
    /// </summary>
    Api = 1,

    /// <summary>
    /// Represents a remote system.
    /// </summary>
    Remote = 2,
}
