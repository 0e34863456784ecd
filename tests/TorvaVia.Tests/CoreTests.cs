using Microsoft.Extensions.DependencyInjection;
using MelriNex.SenseGateway.Client;
using ObraTo;
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using TorvaVia.Core.Store;
using TorvaVia.Core.Update;
using DrabeLix.LevelerInterface;
using DrabeLix.SensorInterface;
using Interval = TorvaVia.Core.Models.Interval;

namespace TorvaVia.Tests;

/// <summary>
/// The core as the hosts register it (AddTorvaViaCore over the file store), driving the stand-in sensor.
/// </summary>
[Collection("StandInSensor")]
public class CoreTests
{
    private static async Task<IServiceProvider> Core(ISensorDiscovery? discovery = null)
    {
        var services = new ServiceCollection().AddLogging().AddTorvaViaFileSystemStore().AddDrabeLixLevelerInterface()
            .AddSenseGatewayClient(o => o.BaseUri = new Uri("http://127.0.0.1:9/"));
        services.AddTorvaViaCore<DummyUpdater, TestWebHost.NoFileExporter>();
        if (discovery != null) services.AddSingleton(discovery);
        var sp = services.BuildServiceProvider();
        await sp.GetRequiredService<IStoreInitializer>().Initialize();
        return sp;
    }

    private static MeasurementMeta NewMeasurement(string name) => new() { Id = Guid.NewGuid(), Name = name, ValueProfile = ValueProfile.Default };

    [Fact]
    public async Task Meter_records_from_the_sensor_and_refuses_commands_in_the_wrong_state()
    {
        var (discovery, _, _) = await SharedStandInSensor.Get();
        var sp = await Core(discovery);
        var slm = sp.GetRequiredService<ISoundLevelMeter>();
        var meter = sp.GetRequiredService<IMeterCommands>();
        var commands = sp.GetRequiredService<IMeasurementCommands>();
        await slm.Initialize();
        Assert.Equal(SharedStandInSensor.Serial, slm.ActiveSensor?.SerialNumber);
        MeasurementMeta measurement = NewMeasurement("Stage"), other = NewMeasurement("Other");
        await commands.Create(measurement);
        await commands.Create(other);

        Assert.Equal("already-stopped", (await meter.Stop()).ErrorCode);
        Assert.Equal("no-active-measurement", (await meter.Start()).ErrorCode);
        Assert.Equal("measurement-not-found", (await meter.Activate(Guid.NewGuid())).ErrorCode);
        Assert.True((await meter.Activate(measurement.Id)).Success);
        Assert.Equal("already-active", (await meter.Activate(measurement.Id)).ErrorCode);

        var recorded = new TaskCompletionSource<Interval>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The second interval: the first may have been received before the recording was stored.
        var count = 0;
        slm.IntervalRecorded += (_, interval) => { if (Interlocked.Increment(ref count) == 2) recorded.TrySetResult(interval); };
        Assert.True((await meter.Start()).Success);
        Assert.Equal(RecordingState.Measuring, slm.State);
        Assert.Equal("already-started", (await meter.Start()).ErrorCode);
        Assert.Equal("not-stopped", (await meter.Activate(other.Id)).ErrorCode);
        Assert.Equal("not-stopped", (await meter.Deactivate()).ErrorCode);
        var second = await recorded.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True((await meter.Stop()).Success);
        Assert.Equal(RecordingState.Stopped, slm.State);

        // The recorded day: the sensor's interval, the recording and the default profile's series.
        var day = TimeHelper.GetMeasurementDate(second.IntervalTo, measurement.DayBoundary);
        var bundle = await sp.GetRequiredService<IMeasurementAnalysis>().GetMeasurementDayBundle(measurement.Id, day);
        Assert.Contains(bundle.SensorIntervals, i => i.IntervalTo == second.IntervalTo);
        Assert.Single(bundle.Recordings);
        // The interval is signature-checked (its block may have begun before the recording, so not asserted as valid).
        Assert.Contains(bundle.IntervalVerificationResult, b => b.BlockFrom < second.IntervalTo && b.BlockTo >= second.IntervalTo);
        Assert.Equal(ValueProfile.Default.Values, bundle.ValueSeries.Select(s => s.ValueSpec));
        Assert.InRange(bundle.ValueSeries[0].Values.Last().Value, 60m, 64m);

        // A completed measurement can no longer be activated.
        await commands.Complete(measurement.Id);
        Assert.Null(slm.CurrentMeasurement);
        Assert.Equal("measurement-completed", (await meter.Activate(measurement.Id)).ErrorCode);
    }

    [Fact]
    public async Task Day_bundle_flags_limits_and_leaves_excluded_ranges_out_of_the_maxima()
    {
        var sp = await Core();
        var store = sp.GetRequiredService<IMeasurementStore>();
        var t0 = new DateTimeOffset(2025, 7, 1, 12, 0, 0, TimeSpan.Zero);
        var measurement = new MeasurementMeta
        {
            Id = Guid.NewGuid(), Name = "Limits",
            ValueProfile = new ValueProfile([new ValueWithLimit("Leq_A_1", 70, 65, 60)]),
            // Excludes the second interval (a range excludes its To but not its From).
            ExcludedRanges = [new ExcludedRange(Guid.NewGuid(), t0.AddMinutes(1), t0.AddMinutes(2), "sound check")],
        };
        await store.CreateMeasurement(measurement);
        await store.StartNewRecording(measurement.Id, t0.AddMinutes(-1), new SensorMetadata(null, null, null,
            new SysInfo("S1", "R3", 1, new DateOnly(2024, 5, 14), "2.3.1", ProtocolVersions.ProtocolV1, "UID"), null));
        decimal[] levels = [55, 75, 66, 58];
        for (var i = 0; i < levels.Length; i++)
            await store.StoreMeasurementData(measurement.Id, measurement.DayBoundary, new Interval(t0.AddMinutes(i + 1), 60,
                StateFlags.Ok, levels[i], 70, 80, 65, 75, 85, new decimal[31], new decimal[31], 1, 1, []));

        var bundle = await sp.GetRequiredService<IMeasurementAnalysis>().GetMeasurementDayBundle(measurement.Id, DateOnly.FromDateTime(t0.Date));

        Assert.Equal(4, bundle.SensorIntervals.Count);
        var series = Assert.Single(bundle.ValueSeries);
        Assert.Equal(levels, series.Values.Select(v => v.Value));
        Assert.Equal([false, true, false, false], series.Values.Select(v => v.Excluded));
        // 75 dB lies in the excluded range: no limit frame, and the highest frame is the 66 dB warning.
        Assert.Equal([WarningStates.Ok, WarningStates.Warning, WarningStates.Ok], series.LimitStates.Select(f => f.State));
        Assert.Equal(66m, series.LimitStates.Max(f => f.MaxValue));
        // Without a sensor certificate the recording's block is reported unsigned.
        Assert.False(Assert.Single(bundle.IntervalVerificationResult).SignatureOk);
        Assert.Single(bundle.Recordings);
    }
}
