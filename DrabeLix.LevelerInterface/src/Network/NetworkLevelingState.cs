namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// A sampled snapshot of the networked leveler's leveling state, plus the arbitration status
/// (controlling source, client, last command age and lease).
/// </summary>
public record NetworkLevelingState(
    LevelerControlSource Source,
    string? Client,
    int TorvaViaState,
    float GainReduction,
    bool Bypass,
    TimeSpan? LastCommandAge,
    TimeSpan Lease);
