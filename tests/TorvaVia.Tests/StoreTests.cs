/*
 * Exercises the file store that AddTorvaViaFileSystemStore registers, in a temp data folder the
 * module initializer picks before any test runs. Store builds a fresh service provider and runs
 * the store initializer, so a second call reads from disk what a first one wrote. Record writes
 * one complete measurement (metadata, a recording with a self-signed sensor certificate, intervals
 * across the day boundary, leveling statistics and events). The tests read that measurement back,
 * export and re-import it, or check what a repeated initialization removes and restores.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DrabeLix.LevelerInterface.Network;
using DrabeLix.SensorInterface;
using Microsoft.Extensions.DependencyInjection;
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.LiveScreens;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;
using TorvaVia.Core.Store;
using TorvaVia.Core.ValueProfiles;
using Interval = TorvaVia.Core.Models.Interval;

namespace TorvaVia.Tests;

/// <summary>
/// The file store as the app registers it (AddTorvaViaFileSystemStore), on a temp data folder.
/// </summary>
public class StoreTests
{
    /// <summary>
    /// FileSystemPaths reads TORVAVIA_DATA once per process, so it is set before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder()
    {
        // An outside TORVAVIA_DATA is kept as given. Otherwise each run gets its own temp folder
        // with a new GUID in its name.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TORVAVIA_DATA")))
            Environment.SetEnvironmentVariable("TORVAVIA_DATA",
                Path.Combine(Path.GetTempPath(), "torvavia-tests-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// 20:00 at +02:00. Day is its calendar date and also the measurement day of every interval
    /// recorded below.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2025, 6, 1, 20, 0, 0, TimeSpan.FromHours(2));
    static readonly DateOnly Day = new(2025, 6, 1);

    static async Task<IServiceProvider> Store()
    {
        var sp = new ServiceCollection().AddLogging().AddTorvaViaFileSystemStore().BuildServiceProvider();
        await sp.GetRequiredService<IStoreInitializer>().Initialize();
        return sp;
    }

    /// <summary>
    /// Builds an interval ending at `to` with LeqA 60.5, two 31-band spectra (50.5 and 55), the
    /// given signature block and count, and a three-byte signature whose last byte is the count.
    /// For example, Iv(T0.AddSeconds(2), 4, 2) gets block 4, count 2 and signature [1, 2, 2].
    /// </summary>
    static Interval Iv(DateTimeOffset to, int block, int count) => new(to, 1, StateFlags.Ok, 60.5m, 70, 80, 65, 75, 85,
        Enumerable.Repeat(50.5m, 31).ToArray(), Enumerable.Repeat(55m, 31).ToArray(), block, count, [1, 2, (byte)count]);

    /// <summary>
    /// A measurement with one recording, four intervals (the last after midnight but before the
    /// 06:00 day boundary), leveling statistics and four events.
    /// </summary>
    static async Task<(MeasurementMeta Meta, X509Certificate2 Cert)> Record(IServiceProvider sp)
    {
        var store = sp.GetRequiredService<IMeasurementStore>();
        var events = sp.GetRequiredService<IEventStore>();
        var meta = new MeasurementMeta
        {
            Id = Guid.NewGuid(),
            Name = "Open air",
            DayBoundary = new TimeOnly(6, 0),
            Offsets = new Offsets(1.5m, 0, -0.5m),
            ValueProfile = new ValueProfile([new("Leq_A_60", 99, 98, 97)]),
            LevelerSettings = new LevelerSettings(99, null, null, -3, null, null, LevelerModes.PlainPidLeveler),
            LevelerConnection = new LevelerConnectionSettings(LevelerConnectionType.L1Network, "10.0.0.9", "key",
                LevelerNetworkSecurity.HttpsPinned, "ab12"),
            ExcludedRanges = [new(Guid.NewGuid(), T0, T0.AddMinutes(5), "sound check")],
        };
        // The measurement must exist before a recording is started on it.
        await store.CreateMeasurement(meta);
        using var key = ECDsa.Create();
        // The certificate is valid from a day before T0 for a year, so it covers the recording
        // time.
        var cert = new CertificateRequest("CN=sensor", key, HashAlgorithmName.SHA256).CreateSelfSigned(T0.AddDays(-1), T0.AddYears(1));
        // The serial "S123" and calibration gain 1.25 given here are what the read-back test
        // expects on the recording.
        await store.StartNewRecording(meta.Id, T0, new SensorMetadata(cert, null, null,
            new SysInfo("S123", "B", 1, new DateOnly(2024, 1, 2), "1.2.3", ProtocolVersions.ProtocolV1, "mcu"),
            new LevelCalibration(1.25m, "capsule", "C9", "S123", new DateOnly(2024, 2, 3))));
        // Three intervals one second apart in block 4, with counts 1, 2 and 3.
        for (int i = 1; i <= 3; i++)
            await store.StoreMeasurementData(meta.Id, meta.DayBoundary, Iv(T0.AddSeconds(i), 4, i));
        // T0 plus 6 h is 02:00 the next calendar day, in block 5 with count 1.
        await store.StoreMeasurementData(meta.Id, meta.DayBoundary, Iv(T0.AddHours(6), 5, 1));
        // Only circuit A is filled, so the read-back finds StatsC null.
        await store.StoreLevelingStatistics(meta.Id, meta.DayBoundary, new LevelingStatistics
        {
            StatisticsTo = T0.AddMinutes(1), Mode = LevelerModes.PlainPidLeveler, LevelingCycles = 3, LineLevelLeq = -10.25m,
            StatsA = new LevelingStatisticsCircuit { GainReductionMean = -1.5m, CompensatedRelevantFenledexLeq = 0.877m },
        });
        // Every event is added with -1, and the store numbers them itself in the order they are
        // added.
        await events.AddEvent(meta.Id, new UserEvent(T0, -1, "hello") { Origin = new EventOrigin(EventOriginKind.Remote, "u1", "Ann") });
        await events.AddEvent(meta.Id, new OffsetChangedEvent(T0.AddSeconds(1), -1, new Offsets(0, 0, 0), meta.Offsets));
        await events.AddEvent(meta.Id, new ExcludedRangesChangedEvent(T0.AddSeconds(2), -1, [], meta.ExcludedRanges));
        await events.AddEvent(meta.Id, new Event(T0.AddSeconds(3), -1, EventType.MeasurementClosed));
        return (meta, cert);
    }

    [Fact]
    public async Task A_recorded_measurement_reads_back_from_disk()
    {
        var (meta, cert) = await Record(await Store());

        // A second container has an empty cache, so everything comes from the files.
        var sp = await Store();
        var store = sp.GetRequiredService<IMeasurementStore>();
        var back = await store.GetMeasurement(meta.Id);
        Assert.Equal(("Open air", new TimeOnly(6, 0), meta.Offsets), (back.Name, back.DayBoundary, back.Offsets));
        Assert.Equal(meta.LevelerSettings, back.LevelerSettings);
        Assert.Equal(meta.LevelerConnection, back.LevelerConnection);
        Assert.Equal(meta.ExcludedRanges, back.ExcludedRanges);
        Assert.Equal(meta.ValueProfile!.Values, back.ValueProfile!.Values);
        var recording = Assert.Single(back.Recordings);
        Assert.Equal(("S123", 1.25m, meta.Offsets), (recording.SensorSerialNumber, recording.LevelCalibration!.Gain, recording.Offsets));
        Assert.Equal(cert.Thumbprint, recording.GetSensorCertificate()!.Thumbprint);
        Assert.Null(recording.GetSysInfoCertificate());

        // 02:00 on the next calendar day still belongs to the measurement day before the boundary.
        Assert.Equal([Day], store.GetMeasurementDataDays(meta.Id));
        var data = await store.GetMeasurementData(meta.Id, Day);
        // Block 4 holds counts 1, 2 and 3 and block 5 holds count 1, which gives signature lengths
        // 0, 0, 3 for block 4 and 3 for block 5's only interval.
        Assert.Equal(4, data.Count);
        Assert.Equal((60.5m, 50.5m), (data[0].LeqA, data[0].LeqSpectrum[30]));
        // Within a signature block only the interval with the most intervals keeps its signature.
        Assert.Equal([0, 0, 3, 3], data.Select(i => i.Signature.Length));
        var stats = Assert.Single(await store.GetLevelingStatistics(meta.Id, Day));
        Assert.Equal((-1.5m, 0.877m), (stats.StatsA!.GainReductionMean, stats.StatsA.CompensatedRelevantFenledexLeq));
        Assert.Null(stats.StatsC);

        var events = await sp.GetRequiredService<IEventStore>().GetEvents(meta.Id);
        Assert.Equal([EventType.UserEvent, EventType.OffsetsChanged, EventType.ExcludedRangesChanged, EventType.MeasurementClosed],
            events.Select(e => e.EventType));
        // Ids 0 to 3 follow the add order, not the -1 passed in.
        Assert.Equal([0, 1, 2, 3], events.Select(e => e.MeasurementEventId));
        Assert.Equal(("hello", "Ann"), (((UserEvent)events[0]).Text, events[0].Origin!.UserName));
        Assert.Equal(meta.Offsets, ((OffsetChangedEvent)events[1]).New);
        Assert.Equal(meta.ExcludedRanges, ((ExcludedRangesChangedEvent)events[2]).New);
    }

    [Fact]
    public async Task An_exported_file_imports_from_its_path()
    {
        // The path import is the one the Windows host (TorvaVia.App.Windows) runs for a .torvavia file it is asked to open.
        var sp = await Store();
        var (meta, _) = await Record(sp);
        var store = sp.GetRequiredService<IMeasurementStore>();
        using var export = await store.ExportMeasurement(meta.Id);
        var file = Path.Combine(Path.GetTempPath(), meta.Id + ".torvavia");
        // The export is read as a MemoryStream and written to a temp .torvavia file.
        await File.WriteAllBytesAsync(file, ((MemoryStream)export).ToArray());
        // Deleting first means the import is what brings the measurement back.
        await store.DeleteMeasurement(meta.Id);

        // The import returns the id and name stored in the file.
        Assert.Equal((meta.Id, "Open air"), await store.ImportMeasurement(file));
        File.Delete(file);
        // A fresh provider proves the imported intervals and recording were written to disk.
        var again = (await Store()).GetRequiredService<IMeasurementStore>();
        Assert.Equal(4, (await again.GetMeasurementData(meta.Id, Day)).Count);
        Assert.Single((await again.GetMeasurement(meta.Id)).Recordings);
    }

    [Fact]
    public async Task Startup_drops_retired_built_in_screens_and_restores_built_in_templates()
    {
        var sp = await Store();
        var screens = sp.GetRequiredService<ILiveScreenConfigurationStore>();
        var templates = sp.GetRequiredService<IValueProfileTemplateStore>();
        // A screen flagged built-in under a name the initializer does not ship, next to a user
        // screen with an explicit placement.
        var retired = new LiveScreenConfiguration(Guid.NewGuid(), "retired") { IsBuiltIn = true };
        var own = new LiveScreenConfiguration(Guid.NewGuid(), "mine")
        {
            Widgets = [new LiveScreenWidget("Numeric_60_Leq_A") { Placement = new WidgetPlacement(0, 0, 6, 4) }],
        };
        await screens.CreateLiveScreenConfiguration(retired);
        await screens.CreateLiveScreenConfiguration(own);
        var builtIn = (await templates.GetValueProfileTemplates()).First(t => t.IsBuiltIn);
        // `with` makes an edited copy, so builtIn.Name still holds the original name for the final
        // check.
        await templates.UpdateValueProfileTemplate(builtIn with { Name = "edited" });

        // Re-running initialization on the same provider is the startup step under test.
        await sp.GetRequiredService<IStoreInitializer>().Initialize();

        Assert.Null(await screens.GetLiveScreenConfigurationById(retired.Id));
        var mine = await screens.GetLiveScreenConfigurationById(own.Id);
        Assert.Equal(new WidgetPlacement(0, 0, 6, 4), Assert.Single(mine.Widgets).Placement);
        Assert.Equal(builtIn.Name, (await templates.GetValueProfileTemplate(builtIn.Id))!.Name);
    }
}
