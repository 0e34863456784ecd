namespace TorvaVia.Core.ValueProfiles;

/// <summary>
/// Frequency weighting applied to a level, matching the A, C and Z values of an interval.
/// </summary>
public enum Weightings
{
    /// <summary>
    /// A-weighting
    /// </summary>
    A = 0,

    /// <summary>
    /// C-weighting
    /// </summary>
    C = 1,

    /// <summary>
    /// Z-weighting
    /// </summary>
    Z = 2,
}
