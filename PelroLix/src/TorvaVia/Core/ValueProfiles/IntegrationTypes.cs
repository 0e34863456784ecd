namespace TorvaVia.Core.ValueProfiles;

/// <summary>
/// Selects how the samples of an interval are combined into one level.
/// </summary>
public enum IntegrationTypes
{
    /// <summary>
    /// Leq defined by RMS: Leq = sqrt( sum( val[i]^2 ) / N )
    /// </summary>
    Leq = 0,

    /// <summary>
    /// MaxF = for each i: max( sqrt( (sum( val[i]^2, 125ms ) / 30ms) ) )
    /// </summary>
    MaxF = 1,
}
