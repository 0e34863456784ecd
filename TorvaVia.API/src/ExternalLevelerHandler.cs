/*
 * Turns an external leveler request into a response that carries a state plus the leveler's gain
 * reduction, headroom, dominant weighting, and the compensated values and line correlations for A,
 * C and Z. Handle checks conditions in a fixed priority. An active link returns before any
 * leveling happens. Otherwise the leveler processes the request's levels, and the first match
 * among bypass, stopped meter, interrupted meter, disabled leveler and zero reduction decides the
 * state; if none match, the panic flag picks between panic and reduction.
 */
using System.ComponentModel;
using TorvaVia.Core;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Meter;

namespace TorvaVia.API;

internal class ExternalLevelerHandler
{
    private readonly ILeveler _leveler;
    private readonly ISoundLevelMeter _slm;
    private readonly ILevelerLink _levelerLink;

    public ExternalLevelerHandler(ILeveler leveler, ISoundLevelMeter slm, ILevelerLink levelerLink)
    {
        _leveler = leveler;
        _slm = slm;
        _levelerLink = levelerLink;
    }

    public LevelerResponse Handle(LevelerRequest request)
    {
        // While IsL1Active is set, the request's line levels never reach the leveler, and the
        // response reports the leveler's current values under UsbOverride.
        if (_levelerLink.IsL1Active)
        {
            return new LevelerResponse(LevelerStateResponse.UsbOverride, _leveler.GainReduction,
                _leveler.HeadroomBeforeGainReduction, _leveler.DominantWeighting,
                _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
                _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);
        }
        
        // Leveling runs before the bypass, meter and state checks, so every response except the
        // override is built after this call.
        _leveler.Level(request.LineLevels, request.ExternalLevelerType, request.ExternalLevelerVersion);
        
        if (_leveler.Bypass)
        {
            // Bypass forces gain reduction to 0 and nulls headroom and weighting, but still passes
            // the compensated values and correlations.
            return new LevelerResponse(LevelerStateResponse.Bypass, 0, null, null,
                _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
                _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);
        }
        
        // A stopped meter reports gain reduction as 0, while an interrupted one below reports it
        // as null, so callers can tell the two apart.
        if (_slm.State == RecordingState.Stopped)
            return new LevelerResponse(LevelerStateResponse.MeasurementStopped, 0, null, null,
                _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
                _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);
        
        if (_slm.State == RecordingState.Interrupted)
            return new LevelerResponse(LevelerStateResponse.MeasurementInterrupted, null, null, null,
                _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
                _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);

        // Unlike bypass or a stopped meter, a disabled leveler still reports its actual gain
        // reduction, headroom and weighting.
        if (_leveler.State is LevelerState.LevelerDisabled or LevelerState.DisabledMissingConfiguration)
        {
            return new LevelerResponse(LevelerStateResponse.Disabled, _leveler.GainReduction,
                _leveler.HeadroomBeforeGainReduction, _leveler.DominantWeighting,
                _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
                _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);
        }
        // With GainReduction at 0 the result is NoReduction even if Panic is set, because Panic is
        // only consulted on the final line.
        if (_leveler.GainReduction == 0)
        {
            return new LevelerResponse(LevelerStateResponse.NoReduction, _leveler.GainReduction,
                _leveler.HeadroomBeforeGainReduction, _leveler.DominantWeighting,
                _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
                _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);
        }

        return new LevelerResponse(_leveler.Panic ? LevelerStateResponse.Panic : LevelerStateResponse.Reduction,
            _leveler.GainReduction, _leveler.HeadroomBeforeGainReduction, _leveler.DominantWeighting,
            _leveler.CompensatedRelevantFenledexA, _leveler.CompensatedRelevantFenledexC, _leveler.CompensatedRelevantFenledexZ,
            _leveler.LineCorrelationA, _leveler.LineCorrelationC, _leveler.LineCorrelationZ);
    }

    /// <summary>
    /// The numbers group the states: 0 to 2 for disabled or measurement states, 10 to 21 for
    /// leveling outcomes, 30 for override and 99 for bypass.
    /// </summary>
    public enum LevelerStateResponse
    {
        [Description("disabled")]
        Disabled = 0,

        [Description("measurement_stopped")]
        MeasurementStopped = 1,
    
        [Description("measurement_interrupted")]
        MeasurementInterrupted = 2,
        
        [Description("none")]
        NoReduction = 10,

        [Description("ok")]
        Reduction = 20,

        [Description("panic")]
        Panic = 21,
        
        [Description("usb_override")]
        UsbOverride = 30,
        
        [Description("bypass")] 
        Bypass = 99
    }

    /// <summary>
    /// The line levels, type and version are passed unchanged to the leveler's Level call.
    /// </summary>
    public record LevelerRequest(List<LineLevel> LineLevels, string ExternalLevelerType, string ExternalLevelerVersion);

    /// <summary>
    /// Nullable fields let each state leave values out, such as headroom and weighting under
    /// bypass.
    /// </summary>
    public record LevelerResponse(LevelerStateResponse State, decimal? GainReduction, decimal? HeadroomBeforeGainReduction, char? DominantWeighting,
        decimal? CompensatedRelevantFenledexA, decimal? CompensatedRelevantFenledexC, decimal? CompensatedRelevantFenledexZ, decimal? LineCorrelationA,
        decimal? LineCorrelationC, decimal? LineCorrelationZ);
}
