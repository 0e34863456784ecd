using ObraTo;
using PelroLix;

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
        Assert.Equal(67.4, result[1].LeqDt, 1);

        // A sample longer than the window is kept alone instead of running past the end.
        var longSample = data.Append(new Sample(t0.AddSeconds(200), 50));
        var durations = new Dictionary<double, int> { [60] = 1, [70] = 1, [50] = 120 };
        var last = longSample.LeqSeries(s => s.To, s => TimeSpan.FromSeconds(durations[s.Level]), s => s.Level, 60).Last();
        Assert.Equal(50, last.LeqDt, 3);
    }

    [Fact]
    public void FindValidRanges_splits_at_gaps_above_the_threshold()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var times = new[] { t0.AddSeconds(200), t0, t0.AddSeconds(60) };

        var ranges = times.FindValidRanges(t => t, TimeSpan.FromSeconds(60));

        Assert.Equal(2, ranges.Count);
        Assert.Equal(t0.AddSeconds(60), ranges[0].To);
        Assert.Equal(t0.AddSeconds(200), ranges[1].From);
    }
}
