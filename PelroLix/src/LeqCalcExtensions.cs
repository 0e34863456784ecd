/*
 * Turns timed sound-level samples, in decibels, into rolling per-interval series and overall
 * averages. LeqSeries and MaxSeries sort the samples by timestamp and emit one result per sample,
 * covering the trailing window of roughly dtSeconds that ends at it. LeqSeries converts each level
 * to linear energy as 10^(L/10) and keeps running sums as the window slides. MaxSeries rescans
 * earlier samples for the largest value. SumLeq energy-averages a whole sequence with equal
 * weights.
 */
namespace PelroLix;

using System;
using System.Collections.Generic;
using System.Linq;

public static class LeqCalcExtensions
{
    public record LeqSeriesResult(DateTimeOffset IntervalTo, double Leq1, double LeqDt, TimeSpan IntegratedTime);

    /// <summary>
    /// DtMillis is the offset from the earliest timestamp, and Leq1Linear is the level's
    /// precomputed linear energy.
    /// </summary>
    private record InputPair(DateTimeOffset OriginalDt, double DtMillis, int DurationMillis, double Leq1, double Leq1Linear);

    public static IEnumerable<LeqSeriesResult> LeqSeries<T>(
        this IEnumerable<T> data,
        Func<T, DateTimeOffset> dt,
        Func<T, TimeSpan> duration,
        Func<T, double> leq1,
        int dtSeconds,
        int assumeFirstIntervalDurationSeconds = 60)
    {
        var baseDt = data.Min(d => dt(d));
        var inputPairs = data.Select(t => new InputPair(
            OriginalDt: dt(t),
            DtMillis: dt(t).Subtract(baseDt).TotalMilliseconds,
            DurationMillis: (int)duration(t).TotalMilliseconds,
            Leq1: leq1(t),
            Leq1Linear: Math.Pow(10, leq1(t) / 10)))
            .OrderBy(t => t.DtMillis).ToList();
        var result = new List<LeqSeriesResult>();
        if (!inputPairs.Any())
        {
            return result;
        }

        // e1 marks the window end and e2 its start, both over the same sorted list, and they only
        // move forward, so each sample is added once and removed at most once.
        using var e1 = inputPairs.GetEnumerator();
        using var e2 = inputPairs.GetEnumerator();
        e2.MoveNext();
        var dsum = 0.0;
        var durSum = 0L;
        while (e1.MoveNext())
        {
            durSum += e1.Current.DurationMillis;
            // durSum holds total duration in milliseconds, and dsum holds duration-weighted linear
            // energy.
            dsum += e1.Current.DurationMillis * e1.Current.Leq1Linear;

            // Drops samples from the window's start until it spans at most dtSeconds plus 500 ms
            // of slack, each sample counted from its start (timestamp minus duration). With
            // dtSeconds 60, a sample starting 60.6 s before the current one is dropped. The current
            // sample itself stays, even when it alone is longer than the window.
            while (!ReferenceEquals(e2.Current, e1.Current)
                   && e1.Current.DtMillis - (e2.Current.DtMillis - e2.Current.DurationMillis)
                   > dtSeconds * 1000 + 500)
            {
                durSum -= e2.Current.DurationMillis;
                dsum -= e2.Current.DurationMillis * e2.Current.Leq1Linear;
                e2.MoveNext();
            }

            // Two 1000 ms samples at 60 and 70 dB give (1e6+1e7)/2 = 5.5e6, so about 67.4 dB. If
            // every sample in the window has zero duration, this is 0/0 and yields NaN.
            var leq = 10 * Math.Log10(dsum / durSum);
            result.Add(new LeqSeriesResult(
                IntervalTo: e1.Current.OriginalDt,
                Leq1: e1.Current.Leq1,
                LeqDt: leq,
                IntegratedTime: TimeSpan.FromMilliseconds(durSum)));
        }

        return result;
    }

    public record MaxSeriesResult(DateTimeOffset IntervalTo, double Max);

    public static IEnumerable<MaxSeriesResult> MaxSeries<T>(
        this IEnumerable<T> data,
        Func<T, DateTimeOffset> dt,
        Func<T, TimeSpan> duration,
        Func<T, double> value,
        int dtSeconds)
    {
        // Each output rescans backward from the current sample, with the same 500 ms slack rule as
        // LeqSeries.
        var input = data.OrderBy(dt).ToList();
        var result = new List<MaxSeriesResult>(input.Count);
        for (int i = 0; i < input.Count; i++)
        {
            var currentDt = dt(input[i]);
            var max = value(input[i]);

            for (int j = i - 1; j >= 0; j--)
            {
                var prevDt = dt(input[j]) - duration(input[j]);
                if ((currentDt - prevDt).TotalMilliseconds > dtSeconds * 1000 + 500)
                {
                    break;
                }
                max = Math.Max(max, value(input[j]));
            }
            result.Add(new MaxSeriesResult(currentDt, max));
        }
        return result;
    }

    /// <summary>
    /// Unweighted energy average, rounded to two decimals: inputs of 60 and 70 give 67.4. Empty
    /// input divides 0 by 0 and yields NaN.
    /// </summary>
    public static float SumLeq<TInputValue>(this IEnumerable<TInputValue> input, Func<TInputValue, float> valueSelector)
    {
        var linAll = 0.0;
        var j = 0;
        foreach (var sample in input)
        {
            linAll += Math.Pow(10, (valueSelector(sample)) / 10);
            ++j;
        }

        return (float)Math.Round(10 * Math.Log10(linAll / j), 2);
    }
}
