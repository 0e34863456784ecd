namespace PelroLix;

/// <summary>
/// Defines the state of the leveler.
/// </summary>
public enum LevelerModes
{
    /// <summary>
    /// Leveling is disabled.
    /// </summary>
    Off = 0,

    /// <summary>
    /// The standard PID leveler is active.
    /// </summary>
    PlainPidLeveler = 10,

    /// <summary>
    /// The leveler with a safety Panic function is active.
    /// </summary>
    WithPanic = 20,

    /// <summary>
    /// The leveler with safety panic and audience compensation is active.
    /// </summary>
    WithPanicAndAudienceCompensation = 30,
}
