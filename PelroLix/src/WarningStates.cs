namespace PelroLix;

/// <summary>
/// Represents the current State of a measurement profile. See documentation.
/// </summary>
public enum WarningStates
{
    /// <summary>
    /// There is no warning going on.
    /// </summary>
    Ok = 0,

    /// <summary>
    /// The highest level of the current interval is above the 'notification' level and not above the 'warning' level.
    /// </summary>
    Notification = 1,

    /// <summary>
    /// The highest level of the current interval is above the 'warning' level and not above the 'limit' level.
    /// </summary>
    Warning = 2,

    /// <summary>
    /// The highest level of the current interval is above the 'limit' level.
    /// </summary>
    Limit = 3,
}
