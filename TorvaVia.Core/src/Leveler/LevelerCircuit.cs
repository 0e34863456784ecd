using PelroLix;

namespace TorvaVia.Core.Leveler;

/// <summary>
/// Regulation circuit of the gain reduction Class.
/// </summary>
public class LevelerCircuit
{
    /// <summary>
    /// Upper bound, in dB, for both a single step and the held total.
    /// </summary>
    private const float _maxGainReduction = 40.0f;     // max -40 dB gain reduction for the speakers
    /// <summary>
    /// Held reductions at or below this value are dropped to zero once the FENLEDEX is back under the
    /// limit.
    /// </summary>
    private const float _minGainReduction = 0.2f;     // gain reduction below which the circuit is released

    private const float _baseFactorProportional = 0.11f;       // proportional regulation factor
    private const float _baseFactorIntegral = 0.000f;          // integral regulation factor
    private const float _baseFactorDifferential = 0.130f;     // differential regulation factor

    private const float _panicThreshold = 8f;           // decibel above the limit value at which panic mode is entered
    private const float _panicFactorProportional = 0.11f;       // proportional regulation factor
    private const float _panicFactorIntegral = 0.0f;          // integral regulation factor
    private const float _panicFactorDifferential = 0.500f;    // differential regulation factor;

    public decimal GainReduction { get; private set; } // momentary gain reduction

    public decimal HeadroomBeforeGainReduction { get; private set; } // remainder between FENLEDEX and the limit, from the point where no gain reduction is applied

    public float ReductionDifferential { get; private set; } // differential component of the control deviation

    public float ReductionIntegral { get; private set; } // integral component of the control deviation

    public float ReductionProportional { get; private set; } // proportional component of the control deviation

    /// <summary>
    /// If true, the controller is in panic mode (deviation above the limit greater than or equal to the panic threshold, panic mode enabled).
    /// </summary>
    public bool InPanic { get; private set; }

    public decimal CompensatedRelevantFenledex => (decimal)Math.Round(_compensatedRelevantFenledexLeq1s, 2);

    private float _limit;
    private float? _fenledexLineOffset;
    private bool _enableAudienceCompensation;
    private bool _enablePanicMode;
    private float _compensatedRelevantFenledexLeq1s;
    private float? _lineCorrelation;

    private float _previousDiff1S;
    private float _gainReduction;


    public decimal? LineCorrelation
    {
        get
        {
            if (_lineCorrelation == null)
            {
                return null;
            }
            return (decimal)Math.Round(_lineCorrelation.Value, 3);
        }
    }

    #region Statistics

    /// <summary>
    /// Number of controller cycles run so far (for averaging the statistics).
    /// </summary>
    private int _levelingCycles = 0;

    private decimal? _gainReductionMax = null;

    private decimal? _gainReductionMin = null;

    private decimal? _gainReductionSum = null;

    private float? _lineLevelMax = null;

    private float? _lineLevelMin = null;

    private double? _lineLevelLeqLinearSum = null;

    private float? _compensatedRelevantFenledexMax = null;

    private float? _compensatedRelevantFenledexMin = null;

    private double? _compensatedRelevantFenledexLinearSum = null;

    private float? _lineFenledexCorrelationMax = null;

    private float? _lineFenledexCorrelationMin = null;

    private float? _lineFenledexCorrelationSum = null;

    private int _lineFenledexCorrelationCycles = 0;

    #endregion Statistics

    public LevelerCircuit()
    {
        GainReduction = 0.0m;
        ResetStatistics();
    }

    /// <summary>
    /// Initializes the regulation circuit (gain reduction and control deviation components).
    /// </summary>
    public void Reset()
    {
        // _compensatedRelevantFenledexLeq1s is written at the top of every Level() cycle
        // (either the compensated FENLEDEX or a raw Leq1s fallback) — no explicit reset
        // needed here. _fenledexLineOffset and the other settings are likewise (re)set by
        // Update() on every call.
        GainReduction = 0.0m;
        ReductionDifferential = 0.0f;
        ReductionIntegral = 0.0f;
        ReductionProportional = 0.0f;
        InPanic = false;
        _gainReduction = 0.0f;
        _previousDiff1S = 0.0f;
    }

    public void Update(decimal limit, decimal? fenledexLineOffset, bool enableAudienceCompensation, bool enablePanicMode)
    {
        _enableAudienceCompensation = enableAudienceCompensation;
        _enablePanicMode = enablePanicMode;
        _limit = (float)limit;
        _fenledexLineOffset = fenledexLineOffset != null ? (float)fenledexLineOffset : null;
    }

    public void Level(float fenledexLevel, float lineLevelLeq)
    {
        _lineCorrelation = null;
        _compensatedRelevantFenledexLeq1s = fenledexLevel;
        if (_enableAudienceCompensation && _fenledexLineOffset != null)
        {
            // Ratio of measured FENLEDEX to the FENLEDEX expected from the line level plus offset, minus the
            // reduction already applied. Example: 100 / (80 + 15 - 0) ≈ 1.053. A value above 1
            // means the room is louder than the speakers explain, which is read as crowd noise.
            _lineCorrelation = fenledexLevel / (lineLevelLeq + _fenledexLineOffset.Value - _gainReduction);
            // Correction only when the FENLEDEX exceeds the expected level derived from the line level;
            // otherwise the raw FENLEDEX is used (no correction).
            if (_lineCorrelation > 1 && _enableAudienceCompensation)
            {
                // Dividing by the ratio scales the FENLEDEX back to the expected level. With the
                // example above, 100 / 1.053 ≈ 95, so regulation acts on about 95 and not 100.
                _compensatedRelevantFenledexLeq1s = fenledexLevel / _lineCorrelation.Value;
            }
        }
        var diff = _compensatedRelevantFenledexLeq1s - _limit;

        // ordinary regulation factors
        float factorProportional = _baseFactorProportional;
        float factorIntegral = _baseFactorIntegral;

        float reductionProportional = diff * factorProportional;
        // The integral term is built from the previously published ReductionIntegral, not from a
        // separate running sum. With both integral factors at zero, this term is always zero.
        float reductionIntegral = (ReductionIntegral + diff) * factorIntegral;
        // The differential term reacts to the change in deviation since the last cycle. The first
        // cycle after construction or a reset compares against a previous deviation of zero.
        float reductionDifferential = (diff - _previousDiff1S) * _baseFactorDifferential;

        // If the deviation over the limit exceeds the threshold AND panic mode is
        // enabled: switch to panic mode (aggressive factors). Exiting automatically
        // lets the next cycle enter normal mode again. The mode is observable via
        // InPanic.
        InPanic = diff >= _panicThreshold && _enablePanicMode;
        if (InPanic)
        {
            factorProportional = _panicFactorProportional;
            factorIntegral = _panicFactorIntegral;
            reductionProportional = diff * factorProportional;
            reductionIntegral = (ReductionIntegral + diff) * factorIntegral;
            reductionDifferential = (diff - _previousDiff1S) * _panicFactorDifferential;
        }

        ReductionProportional = reductionProportional;
        ReductionIntegral = reductionIntegral;
        ReductionDifferential = reductionDifferential;

        // Cannot reduce below -40, cannot increase most of the time.
        float reduction = 0.0f;

        // Regulation runs while the raw FENLEDEX is above the limit or a reduction above 0.2 dB is
        // still held. Otherwise the held reduction drops straight to zero, which is the release.
        if ((fenledexLevel > _limit) || (_gainReduction > _minGainReduction))
        {
            // The step can be negative, which lets the held reduction shrink again as the level
            // falls below the limit.
            reduction = reductionProportional + reductionIntegral + reductionDifferential;

            // This caps a single step at 40 dB. The running total is capped again after
            // accumulation.
            if (reduction >= _maxGainReduction)
            {
                reduction = _maxGainReduction;
            }
        }
        else
        {
            _gainReduction = 0.0f;
        }
        // The condition tests raw FENLEDEX, but the value uses the compensated FENLEDEX. When neither branch
        // matches, the previous headroom is kept.
        if ((_limit - fenledexLevel) > 0.0f)
        {
            HeadroomBeforeGainReduction = (decimal)(_limit - _compensatedRelevantFenledexLeq1s);
        }
        // Headroom is reported as zero whenever any reduction was held before this cycle's step.
        if (_gainReduction > 0.0)
        {
            HeadroomBeforeGainReduction = 0.0m;
        }

        // The reduction accumulates across cycles, so the proportional term keeps adding to it
        // while the level stays over the limit.
        _gainReduction += reduction;

        if (_gainReduction > _maxGainReduction)
        {
            _gainReduction = _maxGainReduction;
        }
        else if (_gainReduction < 0.0f)
        {
            _gainReduction = 0.0f;
        }

        // This is stored after use so the next cycle's differential term sees this cycle's
        // deviation.
        _previousDiff1S = diff;

        // The public value is negative dB. For example, a held 3.456 gives -3.46.
        GainReduction = Math.Round((-1.0m) * (decimal)_gainReduction, 2);

        // The held reduction is kept at 0 or above, so it never shows as a gain boost; the public
        // value is clamped to 0 or below as well.
        if (GainReduction > 0)
        {
            GainReduction = 0;
        }

        _levelingCycles++;
        _gainReductionMax = _gainReductionMax != null ? Math.Max(_gainReductionMax.Value, GainReduction) : GainReduction;
        _gainReductionMin = _gainReductionMin != null ? Math.Min(_gainReductionMin.Value, GainReduction) : GainReduction;
        _gainReductionSum = _gainReductionSum.GetValueOrDefault() + GainReduction;

        // lineLevelLeq / compensatedRelevantFenledexLeq are already logarithmic, but since the
        // aggregated average is not itself one of them, we inverse-log the sum (accumulator over the leveling cycles).
        _lineLevelMax = _lineLevelMax != null ? Math.Max(_lineLevelMax.Value, lineLevelLeq) : lineLevelLeq;
        _lineLevelMin = _lineLevelMin != null ? Math.Min(_lineLevelMin.Value, lineLevelLeq) : lineLevelLeq;
        // Levels are summed as linear power so that the mean can be converted back to dB. Example:
        // 80 dB and 90 dB average to about 87.4 dB, not 85.
        _lineLevelLeqLinearSum = _lineLevelLeqLinearSum.GetValueOrDefault() + Math.Pow(10.0, lineLevelLeq / 10.0);

        _compensatedRelevantFenledexMax = _compensatedRelevantFenledexMax != null ? Math.Max(_compensatedRelevantFenledexMax.Value, _compensatedRelevantFenledexLeq1s) : _compensatedRelevantFenledexLeq1s;
        _compensatedRelevantFenledexMin = _compensatedRelevantFenledexMin != null ? Math.Min(_compensatedRelevantFenledexMin.Value, _compensatedRelevantFenledexLeq1s) : _compensatedRelevantFenledexLeq1s;
        _compensatedRelevantFenledexLinearSum = _compensatedRelevantFenledexLinearSum.GetValueOrDefault() + Math.Pow(10.0, _compensatedRelevantFenledexLeq1s / 10.0);

        if (_lineCorrelation != null)
        {
            _lineFenledexCorrelationMax = _lineFenledexCorrelationMax != null ? Math.Max(_lineFenledexCorrelationMax.Value, _lineCorrelation.Value) : _lineCorrelation;
            _lineFenledexCorrelationMin = _lineFenledexCorrelationMin != null ? Math.Min(_lineFenledexCorrelationMin.Value, _lineCorrelation.Value) : _lineCorrelation;
            // Correlation statistics only count cycles where compensation was active, and the
            // mean divides by those cycles only.
            _lineFenledexCorrelationSum = _lineFenledexCorrelationSum.GetValueOrDefault() + _lineCorrelation;
            _lineFenledexCorrelationCycles++;
        }
    }

    /// <summary>
    /// Resets the statistics accumulators.
    /// </summary>
    public void ResetStatistics()
    {
        _levelingCycles = 0;
        _gainReductionMax = null;
        _gainReductionMin = null;
        _gainReductionSum = null;
        _lineLevelMax = null;
        _lineLevelMin = null;
        _lineLevelLeqLinearSum = null;
        _compensatedRelevantFenledexLinearSum = null;
        _compensatedRelevantFenledexMin = null;
        _compensatedRelevantFenledexMax = null;
        _lineFenledexCorrelationMax = null;
        _lineFenledexCorrelationMin = null;
        _lineFenledexCorrelationSum = null;
        _lineFenledexCorrelationCycles = 0;
    }

    /// <summary>
    /// Reads out the statistics accumulators (NO reset — use
    /// <see cref="ResetStatistics"/> for that).
    /// </summary>
    public LevelingStatisticsCircuit GetStatistics()
    {
        var result = new LevelingStatisticsCircuit();
        // With no cycles, the mean is 0 and min and max are 0 through GetValueOrDefault. Level
        // statistics use -999 instead.
        result.GainReductionMean = _levelingCycles > 0 && _gainReductionSum != null
            ? _gainReductionSum.Value / _levelingCycles
            : 0.0m;
        result.GainReductionMin = _gainReductionMin.GetValueOrDefault();
        result.GainReductionMax = _gainReductionMax.GetValueOrDefault();
        // Inverse-log to 2 (lineLevel) / 1 (compensatedRelevantFenledex) decimals — averaging the log values
        // directly would be wrong (Jensen effect); _lineLevelLeqLinearSum/_compensatedRelevantFenledexLinearSum are linear accumulators over all cycles.
        result.LineLevelLeq = _levelingCycles > 0 && _lineLevelLeqLinearSum != null
            ? (decimal)Math.Round(10.0 * Math.Log10(_lineLevelLeqLinearSum.Value / _levelingCycles), 2)
            : -999.0m;
        result.LineLevelMin = _lineLevelMin != null ? (decimal)Math.Round(_lineLevelMin.Value, 2) : -999.0m;
        result.LineLevelMax = _lineLevelMax != null ? (decimal)Math.Round(_lineLevelMax.Value, 2) : -999.0m;
        result.CompensatedRelevantFenledexMin = _compensatedRelevantFenledexMin != null ? (decimal)Math.Round(_compensatedRelevantFenledexMin.Value, 1) : null;
        result.CompensatedRelevantFenledexMax = _compensatedRelevantFenledexMax != null ? (decimal)Math.Round(_compensatedRelevantFenledexMax.Value, 1) : null;
        result.CompensatedRelevantFenledexLeq = _levelingCycles > 0 && _compensatedRelevantFenledexLinearSum != null
            ? (decimal)Math.Round(10.0 * Math.Log10(_compensatedRelevantFenledexLinearSum.Value / _levelingCycles), 1)
            : -999.0m;
        // The correlation statistics are null when no cycle was compensated, so callers must
        // handle a missing value.
        result.LineFenledexCorrelationMean = _levelingCycles > 0 && _lineFenledexCorrelationSum != null
            ? (decimal)Math.Round(_lineFenledexCorrelationSum.Value / _lineFenledexCorrelationCycles, 3)
            : null;
        result.LineFenledexCorrelationMin = _lineFenledexCorrelationMin != null ? (decimal)Math.Round(_lineFenledexCorrelationMin.Value, 3) : null;
        result.LineFenledexCorrelationMax = _lineFenledexCorrelationMax != null ? (decimal)Math.Round(_lineFenledexCorrelationMax.Value, 3) : null;
        return result;
    }
}
