/*
 * Tests pure helper rules on fixed inputs, with no host: the energy-averaged Leq series, splitting
 * time stamps at gaps, closing open recording ends, and mapping times to measurement days. Each
 * test builds its own data.
 */
using ObraTo;
using PelroLix;
using TorvaVia.Core.Models;

// Test classes share one data folder and one stand-in sensor and leveler: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaVia.Tests;

public class CoreRulesTests
{
    private record Sample(DateTimeOffset To, double Level);

    [Fact]
    public void LeqSeries_averages_energy_over_the_window()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var data = new[] { new Sample(t0, 60), new Sample(t0.AddSeconds(1), 70) };

        var result = data.LeqSeries(s => s.To, _ => TimeSpan.FromSeconds(1), s => s.Level, 60).ToList();

        Assert.Equal(60, result[0].LeqDt, 3);
        // Both 1 s samples fall in the 60 s window, so the value is 10·log10((10^6 + 10^7) / 2) =
        // 10·log10(5.5·10^6) ≈ 67.4 dB.
        Assert.Equal(67.4, result[1].LeqDt, 1);

        // A sample longer than the window is kept alone instead of running past the end.
        var longSample = data.Append(new Sample(t0.AddSeconds(200), 50));
        var durations = new Dictionary<double, int> { [60] = 1, [70] = 1, [50] = 120 };
        // Durations are looked up by level, so the sample at 200 s lasts 120 s, twice the window.
        var last = longSample.LeqSeries(s => s.To, s => TimeSpan.FromSeconds(durations[s.Level]), s => s.Level, 60).Last();
        Assert.Equal(50, last.LeqDt, 3);
    }

    [Fact]
    public void FindValidRanges_splits_at_gaps_above_the_threshold()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var times = new[] { t0.AddSeconds(200), t0, t0.AddSeconds(60) };

        // Sorted, the times are 0, 60 and 200 s. The 60 s gap equals the threshold and does not
        // split the range, but the 140 s gap does.
        var ranges = times.FindValidRanges(t => t, TimeSpan.FromSeconds(60));

        Assert.Equal(2, ranges.Count);
        Assert.Equal(t0.AddSeconds(60), ranges[0].To);
        Assert.Equal(t0.AddSeconds(200), ranges[1].From);
    }

    [Fact]
    public void Recording_bounds_extend_only_an_open_end_to_the_next_recording()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);
        Recording Rec(int from, int? to) => new(Guid.NewGuid(), t0.AddHours(from), to is null ? null : t0.AddHours(to.Value), null, null, new Offsets(0, 0, 0), _ => null);

        // The open recording from 0 h ends at the next start, 2 h. The closed ends at 3 h and 5 h
        // stay, and the results come back in start order.
        var bounds = new[] { Rec(2, 3), Rec(0, null), Rec(4, 5) }.FixupRecordingBounds().Select(b => b.To).ToList();

        Assert.Equal([t0.AddHours(2), t0.AddHours(3), t0.AddHours(5)], bounds);
    }

    [Fact]
    public void Measurement_days_start_at_the_first_measurement_date_and_spans_print_whole_minutes()
    {
        // With a 06:00 boundary, 03:00 on 5 Jan falls on measurement day 4 Jan, and 07:00 falls on
        // 5 Jan.
        var days = TimeHelper.GetMeasurementDaysBetweenInclusive(new DateTimeOffset(2026, 1, 5, 3, 0, 0, TimeSpan.Zero),
            new DateTimeOffset(2026, 1, 5, 7, 0, 0, TimeSpan.Zero), new TimeOnly(6, 0));
        Assert.Equal([new DateOnly(2026, 1, 4), new DateOnly(2026, 1, 5)], days);

        Assert.Equal("1m 00s", ((TimeSpan?)TimeSpan.FromMinutes(1)).HumanizeTimeSpan());
    }
}
