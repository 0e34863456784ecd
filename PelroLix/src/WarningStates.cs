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
    /// Any level of the current interval is below the 'notification' level.
    /// </summary>
    Notification = 1,

    /// <summary>
    /// Any level of the current interval is equal or above the 'notification' level and below the 'limit' level.
    /// </summary>
    Warning = 2,

    /// <summary>
    /// Any level of the current interval is equal or above the 'limit' level.
    /// </summary>
    Limit = 3,
}
