/*
 * Holds leveling statistics for one period and mode, with optional per-circuit blocks A, C and Z,
 * and derives combined gain-reduction and line-correlation figures from them. Each derived
 * property passes a selector to one of three private helpers. The helpers visit the three circuits
 * in order, skip missing circuits or null values, and fold the rest into a minimum, maximum or
 * mean. The records below describe chart series: a value spec, timestamped points that can be
 * flagged as excluded, and limit-state time frames.
 */
namespace PelroLix;

public class LevelingStatistics
{
    public DateTimeOffset StatisticsTo { get; set; }

    public LevelerModes Mode { get; set; }
  
    public int LevelingCycles { get; set; }

    public decimal LineLevelLeq { get; set; }
    
    public decimal LineLevelMin { get; set; }
    
    public decimal LineLevelMax { get; set; }


    /// <summary>
    /// Each circuit block is optional; a null block simply drops out of every combined figure
    /// below.
    /// </summary>
    public LevelingStatisticsCircuit? StatsA { get; set; }
    public LevelingStatisticsCircuit? StatsC { get; set; }
    public LevelingStatisticsCircuit? StatsZ { get; set; }

    #region Some properties calculated from the the per circuit properties
    
    /// <summary>
    /// StatsMin starts from 0, so only negative circuit values count: A=-3 and C=-5 give -5, while
    /// values that are all at or above 0 yield null, which becomes 0 here.
    /// </summary>
    public decimal GainReductionMean => StatsMin(c => c?.GainReductionMean, 0) ?? 0;
    public decimal GainReductionMin => StatsMin(c => c?.GainReductionMin, 0) ?? 0;
    public decimal GainReductionMax => StatsMin(s => s?.GainReductionMax, 0) ?? 0;

    /// <summary>
    /// Mean of only those circuits whose correlation mean is set; null when none is.
    /// </summary>
    public decimal? LineCorrelationMean => StatsMean(c => c?.LineFenledexCorrelationMean, null);
    /// <summary>
    /// The starting bound 99 means values at or above 99 are ignored, and the result is null when
    /// no circuit reports less.
    /// </summary>
    public decimal? LineCorrelationMin => StatsMin(c => c?.LineFenledexCorrelationMin, 99);
    /// <summary>
    /// Only positive maxima can raise the result; it is null when no circuit value exceeds 0.
    /// </summary>
    public decimal? LineCorrelationMax => StatsMax(c => c?.LineFenledexCorrelationMax, 0);
    
    #endregion Some properties calculated from the the per circuit properties
    
    static readonly decimal ValidLevelingLineThreshold = -75m;
    static readonly decimal ValidLevelingLineFenledexCorrelationThreshold = 2.0m;
    /// <summary>
    /// Depends only on Mode: every mode except Off counts as valid.
    /// </summary>
    public bool ValidLeveling => Mode switch
    { 
        LevelerModes.Off => false,
        _ => true,
    };
    

    #region Statistics / Minimum field functions
    
    /// <summary>
    /// The max argument is both the starting value and a sentinel. If the folded minimum still
    /// equals it, null is returned, which also happens when a circuit's value equals the sentinel
    /// exactly.
    /// </summary>
    decimal? StatsMin(Func<LevelingStatisticsCircuit?, decimal?> selector, decimal max)
    {
        decimal min = max;
        
        if (StatsA is not null && selector(StatsA) is { } fromA)
            min = Math.Min(min, selector(StatsA) ?? max);

        if (StatsC is not null && selector(StatsC) is { } fromC)
            min = Math.Min(min, selector(StatsC) ?? max);

        if (StatsZ is not null && selector(StatsZ) is { } fromZ)
            min = Math.Min(min, selector(StatsZ) ?? max);

        return min == max ? null : min;
    }
    
    /// <summary>
    /// Mirrors StatsMin, with the start value as a lower bound: only values above min can raise the
    /// result, and a result equal to min turns into null.
    /// </summary>
    decimal? StatsMax(Func<LevelingStatisticsCircuit?, decimal?> selector, decimal min)
    {
        decimal max = min;
        
        if (StatsA is not null && selector(StatsA) is { } fromA)
            max = Math.Max(max, selector(StatsA) ?? min);

        if (StatsC is not null && selector(StatsC) is { } fromC)
            max = Math.Max(max, selector(StatsC) ?? min);

        if (StatsZ is not null && selector(StatsZ) is { } fromZ)
            max = Math.Max(max, selector(StatsZ) ?? min);

        return max == min ? null : max;
    }

    /// <summary>
    /// Plain arithmetic mean over the non-null selected values, so 1.2 and 1.8 give 1.5. With no
    /// values the given default is returned, so the division never sees a zero count.
    /// </summary>
    decimal? StatsMean(Func<LevelingStatisticsCircuit?, decimal?> selector, decimal? defaultValue)
    {
        decimal sum = 0;
        int count = 0;
        if (StatsA is not null)
            if (selector(StatsA) is {})
            {
                sum += selector(StatsA)!.Value;
                count ++;
            }

        if (StatsC is not null)
            if (selector(StatsC) is {})
            {
                sum += selector(StatsC)!.Value;
                count ++;
            }

        if (StatsZ is not null)
            if (selector(StatsZ) is {})
            {
                sum += selector(StatsZ)!.Value;
                count ++;
            }

        return count > 0 ? sum / count : defaultValue;
    }
    #endregion
}

/// <summary>
/// Figures for a single circuit; its nullable correlation values may be absent and are then left
/// out of the combined properties of LevelingStatistics.
/// </summary>
public class LevelingStatisticsCircuit
{
    #region Leveler statistics
    public decimal GainReductionMean { get; set; }
    public decimal GainReductionMin { get; set; }
    public decimal GainReductionMax { get; set; }

    public decimal LineLevelLeq { get; set; }    
    public decimal LineLevelMin { get; set; }    
    public decimal LineLevelMax { get; set; }    
    
    #endregion
    
    public decimal? CompensatedRelevantFenledexLeq { get; set; }
    public decimal? CompensatedRelevantFenledexMin { get; set; }
    public decimal? CompensatedRelevantFenledexMax { get; set; }
    
    public decimal? LineFenledexCorrelationMean { get; set; }
    public decimal? LineFenledexCorrelationMin { get; set; }
    public decimal? LineFenledexCorrelationMax { get; set; }

   
}

/// <summary>
/// Series of values to be used to draw a chart of them
/// </summary>
/// <param name="ValueSpec">Metadata of the values</param>
/// <param name="Values">The values</param>
/// <param name="LimitStates">Different states, timeframes like Leveling / Actual Limiting / LimitMargin / Equaliztion</param>
public record ValueSeries(ValueWithLimit ValueSpec, List<ValuePoint> Values, List<LimitStateTimeFrame> LimitStates);

/// <summary>
/// One single Marker in the chart with it's datetime timestamp
/// </summary>
/// <param name="Dt">DateTimeOffset of the output point</param>
/// <param name="Value">Actual output value</param>
public record ValuePoint(DateTimeOffset Dt, decimal Value, bool Excluded = false);

/// <summary>
/// Demands for an actual Limit and Level correction
/// </summary>
/// <param name="From">Start of the demand</param>
/// <param name="To">End of the demand</param>
/// <param name="State">State which is triggered by these conditions</param>
/// <param name="MaxValue">Maximum correction needed</param>
public record LimitStateTimeFrame(DateTimeOffset From, DateTimeOffset To, WarningStates State, decimal MaxValue);
