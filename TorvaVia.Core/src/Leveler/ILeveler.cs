/*
 * A level controller that reports its state, bypass, line levels and correlation values for the A,
 * C and Z weightings, gain reduction and a panic flag. It raises Updated for listeners.
 */
namespace TorvaVia.Core.Leveler;
public interface ILeveler
{
    LevelerState State { get; }
    event EventHandler Updated;

    bool Bypass { get; }
    Task SetBypass(bool bypass);
    Task Initialize();
    /// <summary>
    /// This is a separate entry from Initialize, for use after settings change.
    /// </summary>
    Task ReinitializeAfterConfigChange();

    decimal? LineLevelDbA { get; }
    decimal? LineLevelDbC { get; }
    decimal? LineLevelDbZ { get; }
    DateTimeOffset? LineLevelUpdated { get; }
    bool GainReductionActive { get; }
    char? DominantWeighting { get; }
    decimal? GainReduction { get; }
    decimal? HeadroomBeforeGainReduction { get; }
    decimal? CompensatedRelevantFenledexA { get; }
    decimal? CompensatedRelevantFenledexC { get; }
    decimal? CompensatedRelevantFenledexZ { get; }
    decimal? LineCorrelationA { get; }
    decimal? LineCorrelationC { get; }
    decimal? LineCorrelationZ { get; }
    decimal? WorstCaseLineCorrelation { get; }
    bool Panic { get; }

    /// <summary>
    /// Takes the line levels plus an optional type and version of an external leveler.
    /// </summary>
    void Level(List<LineLevel> lineLevels, string? externalLevelerType, string? externalLevelerVersion);
}
