/*
 * Levels the audio line against limits taken from the current measurement's settings, using up to
 * three circuits, one each for the A, C and Z weightings. The sound level meter's events drive it:
 * live values are kept in a short queue, and a measurement change rebuilds the circuits through
 * CheckResetFromMeasurement. Each Level call combines the line levels and runs each configured
 * circuit with the measured Leq. It then publishes the circuit that cuts the most as the overall
 * gain reduction and adds the cycle to the interval statistics that SlmIntervalRecorded stores and
 * clears. Initialize sets the starting state and bypass; Dispose removes the event handlers that
 * the constructor adds.
 */
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core.Models;
using TorvaVia.Core.Preferences;

namespace TorvaVia.Core.Leveler;

internal partial class Leveler : ILeveler, IDisposable
{
    private readonly ISoundLevelMeter _slm;
    private readonly IMeasurementStore _measurementStore;
    private readonly IEventStore _eventStore;
    private readonly IUserPreferencesStore _preferences;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<Leveler> _log;

    private LevelerSettings? _settings;

    private LiveValue? _lastLiveValue;
    /// <summary>
    /// Holds the most recent live values, at most ten; when it is full the oldest is dropped before
    /// a new one is added. Level reads it without emptying it, so it acts as a sliding window over
    /// the last ten values.
    /// </summary>
    private readonly Queue<LiveValue> _liveValuesBetweenCalls;
    private const int _liveValuesBetweenCallsMaxCount = 10;

    /// <summary>
    /// A circuit is null when its weighting has no usable limit in the settings; Level and the
    /// statistics code skip null circuits.
    /// </summary>
    private LevelerCircuit? _circuitA;
    private LevelerCircuit? _circuitC;
    private LevelerCircuit? _circuitZ;

    /// <summary>
    /// Per-interval accumulators written by Level and cleared by SlmIntervalRecorded. The linear
    /// sum holds 10^(dB/10) terms, not decibels.
    /// </summary>
    private int _statisticsCycles = 0;
    private decimal? _lineLevelZMax = null;
    private decimal? _lineLevelZMin = null;
    private double? _lineLevelZLeqLinearSum = null;

    public Leveler(
        ISoundLevelMeter slm,
        IMeasurementStore measurementStore,
        IEventStore eventStore,
        IUserPreferencesStore preferences,
        ILoggerFactory loggerFactory)
    {
        _slm = slm;
        _measurementStore = measurementStore;
        _eventStore = eventStore;
        _preferences = preferences;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<Leveler>();
        
        _settings = null;

        _liveValuesBetweenCalls = new Queue<LiveValue>(_liveValuesBetweenCallsMaxCount);

        // The handlers stay attached until Dispose removes these same three.
        _slm.LiveValueReady += SlmOnLiveValueReady;
        _slm.OnMeasurementChanged += SlmOnOnMeasurementChanged;
        _slm.IntervalRecorded += SlmIntervalRecorded;
    }

    public void Dispose()
    {
        _slm.LiveValueReady -= SlmOnLiveValueReady;
        _slm.OnMeasurementChanged -= SlmOnOnMeasurementChanged;
        _slm.IntervalRecorded -= SlmIntervalRecorded;
    }


    public async Task Initialize()
    {
        // Starts disabled; CheckResetFromMeasurement is the only place that can switch to Active
        // or DisabledMissingConfiguration, and it leaves this state when no measurement is loaded.
        State = LevelerState.LevelerDisabled ;

        _log.LogInformation("Initializing Leveler");
        
        var userPreferences = await _preferences.GetUserPreferences();
        // Missing preferences default to no bypass.
        Bypass = userPreferences?.LevelerBypass ?? false;
        
        CheckResetFromMeasurement();
    }
    
    public Task ReinitializeAfterConfigChange()
    {
        _log.LogInformation("Reinitializing Leveler after config change");
        CheckResetFromMeasurement();
        return Task.CompletedTask;
    }
    

    public void Level(List<LineLevel> lineLevels, string? externalLevelerType, string? externalLevelerVersion)
    {
        // Returns before line levels are updated, so a disabled leveler also stops refreshing
        // LineLevelDbA/C/Z.
        if (State == LevelerState.LevelerDisabled)
            return;
        

        // Calculate LineLevelDbA, C and Z
        var hasA = lineLevels.Where(l => l.LevelA != null);
        // Only lines that report this weighting are combined; if none do, the property keeps its
        // previous value.
        if (hasA.Any())
            LineLevelDbA = (decimal)hasA.SumLeq(l => (float)l.LevelA!.Value);
        
        var hasC = lineLevels.Where(l => l.LevelC != null);
        if (hasC.Any())
            LineLevelDbC = (decimal)hasC.SumLeq(l => (float)l.LevelC!.Value);
        
        var hasZ = lineLevels.Where(l => l.LevelZ != null);
        if (hasZ.Any())
            LineLevelDbZ = (decimal)hasZ.SumLeq(l => (float)l.LevelZ!.Value);
        
        LineLevelUpdated = DateTimeOffset.Now;
        
        
        // In the default recording state only the line levels are published: no circuit runs and
        // no statistics are counted.
        if (_slm.State == default(Meter.RecordingState))
        {
            // emit event
            Updated?.Invoke(this, EventArgs.Empty);
            return;
        }
            
        

        // No settings means no limits, so gain reduction is cleared rather than left at its last
        // value.
        if (_settings == null)
        {
            GainReduction = null;
            Panic = false;
            State = LevelerState.DisabledMissingConfiguration;
            
            Updated?.Invoke(this, EventArgs.Empty);
            return;
        }

        State = LevelerState.Active;
        
        
        // Measurement is running

        var leqA = (float) (_lastLiveValue?.LeqA ?? 0) ;
        var leqC = (float) (_lastLiveValue?.LeqC ?? 0);
        var leqZ = (float) (_lastLiveValue?.LeqZ ?? 0);
        if (_liveValuesBetweenCalls.Any())
        {
            leqA = _liveValuesBetweenCalls.SumLeq(l => (float) l.LeqA);
            leqC = _liveValuesBetweenCalls.SumLeq(l => (float) l.LeqC);
            leqZ = _liveValuesBetweenCalls.SumLeq(l => (float) l.LeqZ);
        }
        

        // Leq A
        if (lineLevels.Any(l => l.LevelA != null) && _circuitA != null)
        {
             var lineLevel = lineLevels
                 .Where(l => l.LevelA != null)
                 .SumLeq(l => (float)l.LevelA!.Value);
             _circuitA.Level(
                 leqA,
                 lineLevel);
        }


        // Leq C
        if (lineLevels.Any(l => l.LevelC != null) && _circuitC != null)
        {
            var lineLevel = lineLevels
                .Where(l => l.LevelC != null)
                .SumLeq(l => (float)l.LevelC!.Value);
            _circuitC.Level(
                leqC,
                lineLevel);
        }


        // Leq Z
        if (lineLevels.Any(l => l.LevelZ != null) && _circuitZ != null)
        {
            var lineLevel = lineLevels
                .Where(l => l.LevelZ != null)
                .SumLeq(l => (float)l.LevelZ!.Value);
            _circuitZ.Level(
                leqZ,
                lineLevel);
        }



        // Combine GainReduction
        // worst case counts

        var circuits = new List<(char Weighting, LevelerCircuit Circuit)>
        {
            ('A', _circuitA!),
            ('C', _circuitC!),
            ('Z', _circuitZ!),
        }.Where(c => c.Circuit != null).ToList();

        // With no circuit configured, every output is cleared and the state falls back to missing
        // configuration.
        if (circuits.Count == 0)
        {
            DominantWeighting = null;
            HeadroomBeforeGainReduction = null;
            GainReduction = null;
            Panic = false;
            State = LevelerState.DisabledMissingConfiguration;
        }
        else
        {
            // Gain reduction is negative when cutting, so the minimum is the largest cut. For
            // example, A at -3 and C at -5 makes C dominant with a combined -5.
            var (dominantWeighting, dominantCircuit) = circuits
                .MinBy(c => c.Circuit.GainReduction);
            DominantWeighting = dominantWeighting;
            GainReduction = dominantCircuit.GainReduction;
            HeadroomBeforeGainReduction = dominantCircuit.HeadroomBeforeGainReduction;
            // Panic is reported only when the dominant circuit is in panic and actually reducing
            // gain.
            Panic = dominantCircuit.InPanic && GainReduction < 0;            
        }

        _log.LogDebug("Leveling... GR: {Combined} - A: {GrA} (P: {GrAP}, I: {GrAI}, D: {GrAD}); C: {GrC} (P: {GrCP}, I: {GrCI}, D: {GrCD}); Z: {GrZ} (P: {GrZP}, I: {GrZI}, D: {GrZD})",
            GainReduction,
            _circuitA?.GainReduction, _circuitA?.ReductionProportional, _circuitA?.ReductionIntegral, _circuitA?.ReductionDifferential,
            _circuitC?.GainReduction, _circuitC?.ReductionProportional, _circuitC?.ReductionIntegral, _circuitC?.ReductionDifferential,
            _circuitZ?.GainReduction, _circuitZ?.ReductionProportional, _circuitZ?.ReductionIntegral, _circuitZ?.ReductionDifferential);

        // Only cycles that reach this point count, so the interval Leq is averaged over active
        // cycles.
        _statisticsCycles++;
        _lineLevelZMax = _lineLevelZMax is not null && _lineLevelZMax > LineLevelDbZ
            ? _lineLevelZMax.Value
            : LineLevelDbZ;
        _lineLevelZMin = _lineLevelZMin is not null && _lineLevelZMin < LineLevelDbZ
            ? _lineLevelZMin.Value
            : LineLevelDbZ;
        // Levels are summed as linear power, 10^(dB/10), so the interval Leq can be averaged in
        // energy, e.g. 90 dB adds 1e9. A cycle without a Z line level adds nothing.
        if (LineLevelDbZ != null)
        {
            _lineLevelZLeqLinearSum ??= 0;
            _lineLevelZLeqLinearSum += Math.Pow(10.0, (double)LineLevelDbZ.Value / 10);
        }

        GainReductionActive = GainReduction != null && GainReduction < 0;

        LastLevelCall = DateTimeOffset.Now;
        Updated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The circuits are reset so none of them carries state from before the bypass change.
    /// </summary>
    public async Task SetBypass(bool bypass)
    {
        Bypass = bypass;
        
        // reset circuits
        _circuitA?.Reset();
        _circuitC?.Reset();
        _circuitZ?.Reset();

        // store user preference
        var userPreferences = await _preferences.GetUserPreferences();
        userPreferences.LevelerBypass = bypass;
        await _preferences.SaveUserPreferences(userPreferences);
        
        if (_slm.CurrentMeasurement != null)
        {
            // The change is logged as an event only while a measurement is loaded; the preference
            // is saved either way.
            await _eventStore.AddEvent(_slm.CurrentMeasurement.Id, new LevelerBypassChangedEvent(DateTimeOffset.Now, -1, bypass));
        
        }
        
        Updated?.Invoke(this, EventArgs.Empty);
    }


    private void SlmOnOnMeasurementChanged(object? sender, MeasurementMeta e)
    {
        CheckResetFromMeasurement();
    }

    /// <summary>
    /// Rebuilds the circuits from the current measurement's leveler settings. Existing circuit
    /// objects are reused and updated in place, and a weighting that lost its limit has its circuit
    /// dropped.
    /// </summary>
    private void CheckResetFromMeasurement()
    {
        if (_slm.CurrentMeasurement == null)
        {
            _settings = null;
            _log.LogDebug("Leveler set null. No measurement loaded");
            return;    
        }
        
        // Matching settings keep the circuits and their running state, so a measurement change
        // with the same configuration does not restart leveling.
        if (_settings != null && _slm.CurrentMeasurement.LevelerSettings.Equals(_settings))
        {
            _log.LogDebug("Leveler settings didn't change - no reset");
            return;
        }    
        
        _settings = _slm.CurrentMeasurement.LevelerSettings;
        
        // In Off mode the circuits from earlier settings are left untouched, but Level returns
        // early because the state is LevelerDisabled.
        if (_settings.Mode == LevelerModes.Off)
        {
            State = LevelerState.LevelerDisabled;
            return;
        }
        
        var audienceCompensation = _settings.Mode == LevelerModes.WithPanicAndAudienceCompensation;
        // Audience compensation also implies panic mode.
        var panicMode = _settings.Mode == LevelerModes.WithPanicAndAudienceCompensation ||_settings.Mode == LevelerModes.WithPanic;
        
            // With audience compensation a weighting needs both a limit and a line offset; otherwise a
            // limit alone is enough.
            if (_settings.LimitValueDbA != null && (!audienceCompensation || _settings.LineOffsetDbA != null))
        {
            _circuitA ??= new LevelerCircuit();
            _circuitA.Update(_settings.LimitValueDbA.Value, _settings.LineOffsetDbA, audienceCompensation, panicMode);
        }
        else
        {
            _circuitA = null;
        }
        
        if (_settings.LimitValueDbC != null && (!audienceCompensation || _settings.LineOffsetDbC != null))
        {
            _circuitC ??= new LevelerCircuit();
            _circuitC.Update(_settings.LimitValueDbC.Value, _settings.LineOffsetDbC, audienceCompensation, panicMode);
        }
        else
        {
            _circuitC = null;    
        }
        
        if (_settings.LimitValueDbZ != null && (!audienceCompensation || _settings.LineOffsetDbZ != null)  )
        {
            _circuitZ ??= new LevelerCircuit();
            _circuitZ.Update(_settings.LimitValueDbZ.Value,_settings.LineOffsetDbZ, audienceCompensation, panicMode);    
        }
        else
        {
            _circuitZ = null;
        }

        // Active as soon as any single weighting has a circuit.
        if (_circuitA != null || _circuitC != null || _circuitZ != null)
        {
            State = LevelerState.Active;
        }
        else
        {
            State = LevelerState.DisabledMissingConfiguration;
        }

        _log.LogInformation("Initialized leveler for measurement {MeasurementId} with settings {Settings}", _slm.CurrentMeasurement.Id, _settings);
    }



    /// <summary>
    /// Runs on each live value from the meter, independent of Level calls; it only records values
    /// for the next Level call.
    /// </summary>
    private void SlmOnLiveValueReady(object? sender, LiveValue e)
    {
        _lastLiveValue = e;
        
        if (_liveValuesBetweenCalls.Count >= _liveValuesBetweenCallsMaxCount)
        {
            _liveValuesBetweenCalls.Dequeue();
        }
        _liveValuesBetweenCalls.Enqueue(e);
    }
    
    
    public event EventHandler? Updated;
    
    
    public LevelerState State { get; private set; }

    
    public DateTimeOffset? LastLevelCall { get; private set; }

    public decimal? LineLevelDbA { get; private set; }
    public decimal? LineLevelDbC { get; private set; }
    public decimal? LineLevelDbZ { get; private set; }
    public DateTimeOffset? LineLevelUpdated { get; private set; }
    
    
    public bool Bypass { get; private set; }   
    
    public bool GainReductionActive { get; private set; }
    
    public decimal? GainReduction { get; private set; }
    
    public char? DominantWeighting { get; private set; }
    
    
     // leq per weighting A/C/Z
    public decimal? CompensatedRelevantFenledexA => _circuitA?.CompensatedRelevantFenledex;
    public decimal? CompensatedRelevantFenledexC => _circuitC?.CompensatedRelevantFenledex;
    public decimal? CompensatedRelevantFenledexZ => _circuitZ?.CompensatedRelevantFenledex;

    public decimal? LineCorrelationA => _circuitA?.LineCorrelation;
    public decimal? LineCorrelationC => _circuitC?.LineCorrelation;
    public decimal? LineCorrelationZ => _circuitZ?.LineCorrelation;
    
    /// <summary>
    /// Picks the correlation farthest from 1. A missing circuit or value counts as 1, a deviation
    /// of 0. For example, A at 0.8 (0.2) and C at 1.1 (0.1) gives 0.8. Ties, or Z leading, return
    /// Z's value, or 1.0 when Z has none.
    /// </summary>
    public decimal? WorstCaseLineCorrelation { 
        get {
            if (_circuitA?.LineCorrelation == null && _circuitC?.LineCorrelation == null && _circuitZ?.LineCorrelation == null)
                return null;
        
            decimal a = Math.Abs((_circuitA?.LineCorrelation ?? 1) - 1);
            decimal c = Math.Abs((_circuitC?.LineCorrelation ?? 1) - 1);
            decimal z = Math.Abs((_circuitZ?.LineCorrelation ?? 1) - 1);
            if (a > c && a > z) return _circuitA?.LineCorrelation;
            if (c > a && c > z) return _circuitC?.LineCorrelation;
            return _circuitZ?.LineCorrelation ?? 1.0m;
        }
    }

    /// <summary>
    /// Set only by Level, from the dominant circuit, and cleared when no circuit is configured.
    /// </summary>
    public decimal? HeadroomBeforeGainReduction { get; private set; }
    
    public bool Panic { get; private set; }
}
