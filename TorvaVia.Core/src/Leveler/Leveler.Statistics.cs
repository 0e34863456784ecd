/*
 * Turns the per-cycle figures that Level accumulates into one LevelingStatistics record each time
 * the sound level meter reports a recorded interval. It then clears those accumulators and each
 * circuit's statistics, so every interval starts from zero. The record goes to the measurement
 * store without waiting. The reset runs before the current-measurement check, so an interval with
 * no measurement loaded is dropped.
 */
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core.Models;

namespace TorvaVia.Core.Leveler;

internal partial class Leveler
{
    private void SlmIntervalRecorded(object? sender, Interval e)
    {
        // No Level cycle ran since the last interval, so there is nothing to average and the
        // accumulators stay as they are.
        if (_statisticsCycles == 0)
        {
            _log.LogDebug("No statistics cycles recorded - skipping interval statistics save");
            return;
        }

        // The line Leq averages energy, not decibels. Two cycles at 90 and 100 dB give a sum of
        // 1e9 + 1e10 = 1.1e10, divided by 2 is 5.5e9, and 10·log10 gives 97.40 dB, not 95. A value
        // of -999.90 marks a figure that has no data.
        var levelingStatistics = new LevelingStatistics
        {
            // general statistics
            LevelingCycles = _statisticsCycles,
            Mode = _settings?.Mode ?? LevelerModes.Off,
            StatisticsTo = e.IntervalTo,
            
            // line level
            LineLevelLeq = _statisticsCycles > 0 && _lineLevelZLeqLinearSum.HasValue
                ? (decimal)Math.Round(10 * Math.Log10(_lineLevelZLeqLinearSum.Value / _statisticsCycles), 2)
                : -999.90M,
            LineLevelMin = _lineLevelZMin.HasValue ? Math.Round(_lineLevelZMin.Value, 2) : -999.90M,
            LineLevelMax = _lineLevelZMax.HasValue ? Math.Round(_lineLevelZMax.Value, 2) : -999.90M,
            
            // individual circuits statistics
            StatsA = _circuitA?.GetStatistics(),
            StatsC = _circuitC?.GetStatistics(),
            StatsZ = _circuitZ?.GetStatistics()
        };
        
        // reset statistics
        _statisticsCycles = 0;
        _lineLevelZLeqLinearSum = null;
        _lineLevelZMax = null;
        _lineLevelZMin = null;
        _circuitA?.ResetStatistics();
        _circuitC?.ResetStatistics();
        _circuitZ?.ResetStatistics();
        
        
        // The statistics are already cleared at this point, so returning here loses this
        // interval's record.
        if (_slm.CurrentMeasurement == null)
        {
            _log.LogWarning("Unable to store leveler statistics: SLM.CurrentMeasurement not set");
            return;
        }
        
        // Storing is not awaited; only a failure is logged, from the continuation, under the
        // measurement the statistics were stored for.
        var measurementId = _slm.CurrentMeasurement.Id;
        _ = _measurementStore.StoreLevelingStatistics(measurementId, _slm.CurrentMeasurement.DayBoundary, levelingStatistics)
            .ContinueWith(task =>
                _log.LogError(
                    task.Exception,
                    "Unable to store leveling statistics for measurement {MeasurementId}",
                    measurementId
                ),
                TaskContinuationOptions.OnlyOnFaulted);

    }
}
