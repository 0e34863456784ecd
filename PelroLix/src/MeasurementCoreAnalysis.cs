using System.Collections.Concurrent;
using PelroLix.Verification;

namespace PelroLix;

public static class MeasurementCoreAnalysis
{
    /// <summary>
    /// Calculate statistics for measurement day from the data points and measurement metadata including sensor offsets.
    /// Result is not aggregated to daily summaries.
    /// </summary>
    /// <param name="measurementDay">The measurement day.</param>
    /// <param name="measurement">The measurement metadata.</param>
    /// <param name="dayData">The data points to analyze.</param>
    /// <param name="previousDayData">Used to calculate LEQ from minutes exactly near midnight.</param>
    /// <returns>All calculated values without aggregating to daily summaries.</returns>
    public static MeasurementDaySummary CalculateDaySummary(DateOnly measurementDay, ICoreMeasurement measurement,
        IReadOnlyCollection<ICoreInterval> dayData, IReadOnlyCollection<ICoreInterval> previousDayData)
    {
        // Value series are computed before verification; both read the same dayData, and
        // verification results only feed the signature flags below.
        var results = GetMeasurementValueSeriesByValueProfile(measurement, dayData, previousDayData);
        var verificationResults = VerifyMeasurementData(measurement, dayData);

        var dailyStats = results.Select(v =>
        {
            var includedValues = v.Values.Where(p => !p.Excluded).ToList();
            // A series that has points but all of them excluded reports 0 with the last flag set
            // to true, so it is distinguishable from a real zero reading.
            if (includedValues.Count == 0 && v.Values.Count > 0)
                return new ValueWithLimitAndResult(v.ValueSpec, 0.0m, WarningStates.Ok, true);
            // Reached with no included values only when the series itself is empty, in which case
            // the reported maximum is 0.
            var maxValue = includedValues.Any() ? includedValues.Select(p => p.Value).Max() : 0.0m;
            var warningState = v.ValueSpec.GetWarningState(maxValue);
            return new ValueWithLimitAndResult(v.ValueSpec, maxValue, warningState, false);
        });
        var lastValues = results.Select(v =>
        {
            // The last non-excluded point is used; excluded points at the end of the day are
            // skipped rather than reported.
            var lastPoint = v.Values.LastOrDefault(p => !p.Excluded);
            if (lastPoint is null && v.Values.Count > 0)
                return new ValueWithLimitAndResult(v.ValueSpec, 0.0m, WarningStates.Ok, true);
            var value = lastPoint?.Value ?? 0.0m;
            var warningState = v.ValueSpec.GetWarningState(value);
            return new ValueWithLimitAndResult(v.ValueSpec, value, warningState, false);
        });


        // All() on an empty sequence is true, so a day with no recordings matching the data
        // reports signatures as valid.
        var signaturesValidAll =
            verificationResults.All(block => block.SignatureOk);

        var signedWithExpiredCertificate =
            verificationResults.Any(block => block.SignedWithExpiredCerificate);

        var verificationInfo = new SignatureVerificationInfo(signaturesValidAll, signedWithExpiredCertificate);


        // Total integrated seconds of all intervals, including excluded ones.
        var measurementTime = dayData.Sum(i => i.SecondsIntegrated);

        return new MeasurementDaySummary(
            measurementDay,
            dailyStats.ToList(),
            lastValues.ToList(),
            dayData.Any() ? dayData.Max(d => d.IntervalTo) : null,
            verificationInfo,
            measurementTime);
    }

    /// <summary>
    /// For a specified value profile calculate values for each interval, respecting previous day data if needed,
    /// since integration intervals are often shorter than longest value integration time (minutes).
    /// Respect sensor offsets. Can mark points as excluded due to hitting an ExcludedRange.
    /// On midnight overlap of measurement days, prefer data from the next measurement day.
    /// </summary>
    /// <param name="measurement">Measurement with value profile.</param>
    /// <param name="data">Data point intervals, ordered by Dt ascending.</param>
    /// <param name="previousDayData">Data before Dt, ordered by Dt ascending.</param>
    /// <returns>One ValueSeries per ValueWithLimit in the profile, with values for each interval.</returns>
    public static List<ValueSeries> GetMeasurementValueSeriesByValueProfile(
        ICoreMeasurement measurement, IReadOnlyCollection<ICoreInterval> data,
        IReadOnlyCollection<ICoreInterval> previousDayData)
    {
        // Empty day data yields no series at all, not one empty series per profile value.
        if (!data.Any()) return new();

        // The day window is bounded by interval end times; an interval's start before dayDataFrom
        // does not widen it.
        var dayDataFrom = data.Min(interval => interval.IntervalTo);
        var dayDataTo = data.Max(interval => interval.IntervalTo);

        var valueProfile = measurement.ValueProfile ?? ValueProfile.Default;
        var ranges = measurement.ExcludedRanges;

        // Collect results by profile index to guarantee ordered output without sorting
        var result = new ConcurrentDictionary<int, ValueSeries>();

        // The index from Parallel.ForEach is the position in valueProfile.Values and is used as
        // the result key, so output order matches the profile regardless of completion order.
        Parallel.ForEach(valueProfile.Values, new ParallelOptions { MaxDegreeOfParallelism = 6 }, (value, _, index) =>
        {
            var (valueType, weight, integrationTimeMinutes) = value.ParseValueSpec();

            // Only Leq and MaxF with A, C or Z weighting are supported; any other combination
            // throws inside the parallel loop and surfaces as an AggregateException.
            Func<ICoreInterval, double> selector = (valueType, weight) switch
            {
                ("Leq", "A") => (ICoreInterval s) => (double) s.LeqA,
                ("Leq", "C") => (ICoreInterval s) => (double) s.LeqC,
                ("Leq", "Z") => (ICoreInterval s) => (double) s.LeqZ,
                ("MaxF", "A") => (ICoreInterval s) => (double) s.MaxFA,
                ("MaxF", "C") => (ICoreInterval s) => (double) s.MaxFC,
                ("MaxF", "Z") => (ICoreInterval s) => (double) s.MaxFZ,
                _ => throw new InvalidOperationException("Invalid Leq weighting!")
            };

            // Previous-day intervals are added so values near midnight have a full integration
            // window. For 15 minutes and data starting at 00:00:00, intervals ending at or after
            // 23:44:50 are included; the extra 10 seconds tolerate slightly early timestamps.
            var input = data
                .Concat(previousDayData.Where(d =>
                    d.IntervalTo >= dayDataFrom.AddMinutes(-integrationTimeMinutes).AddSeconds(-10)))
                .ToList();

            var series = Series(valueType, input, measurement, selector, integrationTimeMinutes, dayDataFrom, dayDataTo);

            List<ValuePoint> dailyValues;

            // With no excluded ranges the unfiltered series is used directly.
            if (ranges.Count == 0)
            {
                dailyValues = series;
            }
            else
            {
                // Filter across the expanded data region, then keep only the current day's slice.
                // On midnight overlap, prefer data from the next measurement day (last wins).
                var counted = Series(valueType, input.Where(i => !ranges.IsExcluded(i.IntervalTo)).ToList(),
                        measurement, selector, integrationTimeMinutes, dayDataFrom, dayDataTo)
                    .GroupBy(p => p.Dt)
                    .ToDictionary(g => g.Key, g => g.Last());
                // Points inside an excluded range keep their unfiltered value but are flagged
                // Excluded; points without a filtered counterpart fall back to the unfiltered
                // value.
                dailyValues =
                    series.Select(p => ranges.IsExcluded(p.Dt) ? p with { Excluded = true } : counted.GetValueOrDefault(p.Dt, p))
                        .ToList();
            }

            var stateBlocks = SliceResultToLimitStateBlocks(value, dailyValues);
            result[(int)index] = new ValueSeries(value, dailyValues, stateBlocks);
        });
        return Enumerable.Range(0, valueProfile.Values.Count).Select(i => result[i]).ToList();
    }

    /// <summary>
    /// Builds one value per output time step and keeps only points whose IntervalTo lies within the
    /// day window, inclusive at both ends.
    /// </summary>
    private static List<ValuePoint> Series(
        string valueType, List<ICoreInterval> input,
        ICoreMeasurement measurement,
        Func<ICoreInterval, double> selector,
        int integrationTimeMinutes,
        DateTimeOffset dayDataFrom, DateTimeOffset dayDataTo)
    {
        if (input.Count == 0) return new List<ValuePoint>();
        // Offsets are applied before integration so Leq and max values include the sensor offset
        // of the recording each interval belongs to.
        var data = input.AddOffsets(measurement);
        return (valueType == "Leq"
                ? data.LeqSeries(s => s.IntervalTo, s => TimeSpan.FromSeconds(s.SecondsIntegrated), selector,
                    integrationTimeMinutes * 60, 60).Select(r => (r.IntervalTo, r.LeqDt))
                : data.MaxSeries(s => s.IntervalTo, s => TimeSpan.FromSeconds(s.SecondsIntegrated), selector,
                    integrationTimeMinutes * 60).Select(r => (r.IntervalTo, r.Max)))
            .Where(r => r.IntervalTo >= dayDataFrom && r.IntervalTo <= dayDataTo)
            .Select(r => new ValuePoint(r.IntervalTo, Round((decimal)r.Item2), false)).ToList();
    }

    /// <summary>
    /// One decimal place, with halves rounded away from zero: 54.25 becomes 54.3 and -54.25 becomes
    /// -54.3.
    /// </summary>
    public static decimal Round(decimal value)
    {
        return Math.Round(value, 1, MidpointRounding.AwayFromZero);
    }

    public static List<CheckedBlock> VerifyMeasurementData(ICoreMeasurement measurementMeta,
        IReadOnlyCollection<ICoreInterval> intervals)
    {
        var results = new List<CheckedBlock>();
        // Each recording is checked only against intervals that end within its resolved bounds.
        foreach (var recordingWithBounds in measurementMeta.CoreRecordings.FixupRecordingBounds())
        {
            var recordingIntervals = intervals.FilterForRecording(recordingWithBounds);
            if (recordingIntervals.Any())
            {
                var cert = recordingWithBounds.Recording.GetSensorCertificate();
                // Without a sensor certificate the block is reported unsigned and not expired. Its
                // start is the first interval's end minus its integration time.
                if (cert is null)
                {
                    var first = recordingIntervals.First();
                    var block = new CheckedBlock(recordingIntervals.Count,
                        first.IntervalTo.AddSeconds(-first.SecondsIntegrated),
                        recordingIntervals.Max(i => i.IntervalTo), false, false);
                    results.Add(block);
                    continue;
                }

                var verificationResult = IntervalSignatureChecker.VerifyIntervals(cert, recordingIntervals);
                results.AddRange(verificationResult.CheckedBlocks);
            }
        }

        return results;
    }

    /// <summary>
    /// Reduces a per-interval result series into contiguous time frames, cutting at excluded intervals and state transitions.
    /// </summary>
    private static List<LimitStateTimeFrame> SliceResultToLimitStateBlocks(
        ValueWithLimit value, List<ValuePoint> resultSeries)
    {
        var frames = new List<LimitStateTimeFrame>();
        LimitStateTimeFrame? current = null;

        // Excluded points close the current frame, so a frame never spans an excluded gap even if
        // the state before and after is the same.
        foreach (var point in resultSeries)
        {
            if (point.Excluded)
            {
                if (current is not null) frames.Add(current);
                current = null;
                continue;
            }

            var state = value.GetWarningState(point.Value);
            if (current is null || current.State != state)
            {
                if (current is not null) frames.Add(current);
                current = new LimitStateTimeFrame(point.Dt, point.Dt, state, point.Value);
            }
            else
            {
                // A frame with an unchanged state is extended to this point, and its MaxValue
                // keeps the highest value seen in it.
                current = current with { To = point.Dt, MaxValue = Math.Max(point.Value, current.MaxValue) };
            }
        }

        if (current is not null) frames.Add(current);

        return frames;
    }
}
