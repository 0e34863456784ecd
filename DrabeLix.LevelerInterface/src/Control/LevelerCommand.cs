namespace DrabeLix.LevelerInterface.Control;

/// <summary>One leveler command. Only the fields set are applied.</summary>
/// <param name="GainReduction">Commanded gain reduction in dB.</param>
/// <param name="Bypass">Whether the leveler is bypassed.</param>
/// <param name="TorvaViaState">TorvaVia state, passed along with <paramref name="GainReduction"/>.</param>
public record LevelerCommand(float? GainReduction = null, bool? Bypass = null, int? TorvaViaState = null)
{
    /// <summary>True when the command carries no setting at all, which is how the controller status is read without changing anything.</summary>
    public bool IsEmpty => GainReduction == null && Bypass == null && TorvaViaState == null;
}

/// <summary>Outcome of an exchange with the leveler.</summary>
/// <param name="Accepted">Whether the command was applied.</param>
public record LevelerExchangeResult(bool Accepted, LevelerControlSource Controller, string? Holder, LevelReading Levels);
