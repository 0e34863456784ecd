/*
 * Runs the core's cloud jobs (uplink, remote commands, telemetry) against an in-process CloudApp
 * that listens on loopback ports chosen by the operating system. xUnit creates a new CloudJobTests
 * instance for each test, so InitializeAsync and DisposeAsync give every test its own cloud, state
 * folder and service provider; only the data folder is shared. Tests first call Register, which
 * gets a code, confirms it over HTTP, stores the API key and waits for the uplink to go online.
 * They then drive measurements and read back what the cloud holds through its admin routes.
 * FailingGateway sits between the core and the real gateway client to count uploads and inject
 * HTTP failures, while CloudRegistrationTests goes through the same registration by way of the web
 * host's UI routes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using CloudStandIn;
using DrabeLix.LevelerInterface;
using MelriNex.SenseGateway.Client;
using MelriNex.SenseGateway.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Store;
using TorvaVia.Core.Telemetry;
using TorvaVia.Core.Update;
using TorvaVia.Core.Uplink;
using Interval = TorvaVia.Core.Models.Interval;
using RecordingState = TorvaVia.Core.Meter.RecordingState;
using StateFlags = DrabeLix.SensorInterface.StateFlags;
using ValueProfile = PelroLix.ValueProfile;

namespace TorvaVia.Tests;

/// <summary>
/// The cloud jobs (uplink, remote control, telemetry) of the core as the hosts wire it, against the cloud
/// stand-in on loopback ports of its own; the instance is registered and its key stored as the program does.
/// </summary>
[Collection("StandInSensor")]
public class CloudJobTests : IAsyncLifetime
{
    /// <summary>
    /// Each instance gets its own temporary folder for cloud state, which DisposeAsync deletes
    /// recursively.
    /// </summary>
    private readonly string _stateDir = Directory.CreateTempSubdirectory("cloud-jobs").FullName;
    private readonly HttpClient _cloudHttp = new();
    private WebApplication _cloud = null!;
    private ServiceProvider _sp = null!;
    /// <summary>
    /// The proxy is created before any container exists, and its Inner is filled in only when the
    /// container first resolves ISenseGatewayClient. The cast exposes the fields that tests use to
    /// steer it.
    /// </summary>
    private readonly FailingGateway _gateway = DispatchProxy.Create<ISenseGatewayClient, FailingGateway>() as FailingGateway ?? throw new();

    /// <summary>The program's gateway client, answering a chosen HTTP status to data uploads when asked to.</summary>
    public class FailingGateway : DispatchProxy
    {
        /// <summary>
        /// The real SenseGatewayClient, set by the singleton factory in InitializeAsync. Every call
        /// that is not failed on purpose is forwarded to it.
        /// </summary>
        public ISenseGatewayClient Inner = null!;
        /// <summary>
        /// While null, every call passes through; while set, the three upload methods fail with
        /// this status.
        /// </summary>
        public HttpStatusCode? UploadStatus;
        /// <summary>
        /// The uplink worker increments these on its own threads, which is why Interlocked is used.
        /// Uploads counts every upload attempt, including the ones that are failed on purpose.
        /// </summary>
        public int Failed, Uploads;

        /// <summary>
        /// Every ISenseGatewayClient call made on the proxy arrives here, with the interface method
        /// and its arguments.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Counting comes before the failure check, so an injected failure still counts as an
            // upload attempt.
            if (method!.Name is "UploadIntervals" or "UploadEvents" or "UploadLevelingStats") Interlocked.Increment(ref Uploads);
            if (UploadStatus is { } status && method!.Name is "UploadIntervals" or "UploadEvents" or "UploadLevelingStats")
            {
                Interlocked.Increment(ref Failed);
                // The failure is returned as a faulted Task instead of thrown, so it surfaces
                // where the caller awaits the upload. The HttpRequestException carries the chosen
                // status code.
                return Task.FromException(new HttpRequestException("injected", null, status));
            }
            // Reflection wraps whatever the target throws in TargetInvocationException; unwrapping
            // it lets the core see the client's own exception type.
            try { return method!.Invoke(Inner, args); }
            catch (TargetInvocationException e) { throw e.InnerException!; }
        }
    }

    public async Task InitializeAsync()
    {
        // Port 0 for both listeners lets the operating system pick free ports, so this cloud does
        // not clash with other tests.
        _cloud = CloudApp.Build(["--Cloud:HttpPort=0", "--Cloud:HttpsPort=0", $"--Cloud:StateDir={_stateDir}"]);
        await _cloud.StartAsync();
        // The address can only be read after StartAsync, because the ports are bound at start.
        _cloudHttp.BaseAddress = CloudApp.Addresses(_cloud).Http;

        // The sensor discovery comes from a fixture shared across the collection; the other two
        // values are not needed here.
        var (discovery, _, _) = await SharedStandInSensor.Get();
        // Core, store and gateway client are wired as the hosts do it. The later ILevelerDiscovery
        // registration wins over the leveler interface's own when a single instance is resolved,
        // so no real leveler is looked for.
        var services = new ServiceCollection().AddLogging(l => l.AddTelemetryLogger())
            .AddSenseGatewayClient(o => o.BaseUri = _cloudHttp.BaseAddress)
            .AddDrabeLixLevelerInterface()
            .AddTorvaViaCore<DummyUpdater, TestWebHost.NoFileExporter>()
            .AddTorvaViaFileSystemStore()
            .AddSingleton(discovery)
            .AddSingleton<ILevelerDiscovery>(new TestWebHost.NoLevelers());
        // This registration comes after AddSenseGatewayClient, so it is the one resolved. Being a
        // singleton, the factory runs once per provider: it builds the real client with
        // constructor injection from the container and hands out the proxy in its place.
        services.AddSingleton<ISenseGatewayClient>(sp =>
        {
            _gateway.Inner = ActivatorUtilities.CreateInstance<SenseGatewayClient>(sp);
            // The detour through object is needed because FailingGateway, as a class, is not
            // statically an ISenseGatewayClient. The runtime proxy type does implement it.
            return (ISenseGatewayClient)(object)_gateway;
        });
        _sp = services.BuildServiceProvider();
        // As TorvaViaHost.InitializeTorvaVia does, from an unregistered instance (the data folder is shared).
        await _sp.GetRequiredService<IStoreInitializer>().Initialize();
        // Clearing the key and remote control makes every test start unregistered, whatever an
        // earlier test left in the shared data folder.
        await Prefs(p => { p.SenseGatewayApiKey = null; p.RemoteControlEnabled = false; });
        // The core is initialised before the uplink, and both after preferences are settled, so
        // the uplink starts out offline with no key.
        await _sp.InitializeTorvaViaCore();
        await _sp.GetRequiredService<IUplink>().Initialize();
    }

    /// <summary>
    /// The meter is stopped and then deactivated, and cloud flags and the key are cleared, so no
    /// recording or registration carries over to the next test through the shared data folder. The
    /// provider and the cloud are then disposed, and the state folder deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        var meter = _sp.GetRequiredService<IMeterCommands>();
        await meter.Stop();
        await meter.Deactivate();
        await _sp.GetRequiredService<IUplink>().RemoveCloudFlagsAndResetState();
        await Prefs(p => p.SenseGatewayApiKey = null);
        await _sp.DisposeAsync();
        await _cloud.DisposeAsync();
        _cloudHttp.Dispose();
        Directory.Delete(_stateDir, true);
    }

    /// <summary>
    /// This is a plain read-modify-write of the stored preferences; a concurrent change between the
    /// read and the save would be overwritten.
    /// </summary>
    private async Task Prefs(Action<UserPreferences> change)
    {
        var store = _sp.GetRequiredService<IUserPreferencesStore>();
        var prefs = await store.GetUserPreferences();
        change(prefs);
        await store.SaveUserPreferences(prefs);
    }

    /// <summary>Registers as the management UI does (code, confirmation in the cloud, key stored) and waits until online.</summary>
    private async Task<Guid> Register()
    {
        var gateway = _sp.GetRequiredService<ISenseGatewayClient>();
        Guid id = Guid.NewGuid();
        // The ??= keeps an instance id the preferences already hold and stores the new one only
        // when none exists. Either way, id ends up as the stored value.
        await Prefs(p => id = p.SenseGatewayInstanceId ??= id);
        var code = await gateway.GetRegistrationCode(id, "test-host", SenseInstanceOsFamily.Linux);
        (await _cloudHttp.GetAsync(code.ConfirmationLink)).EnsureSuccessStatusCode();
        // The API key token is exchanged for a key only after the confirmation link has been
        // fetched.
        var key = (await gateway.GetRegistrationApiKey(code.ApiKeyToken)).ApiKey;
        // Storing the key is what makes the uplink connect. The wait below polls until the
        // connection reaches Online.
        await Prefs(p => p.SenseGatewayApiKey = key);
        await Until(() => Task.FromResult(_sp.GetRequiredService<IUplink>().Status.ConnectionState == ConnectionState.Online));
        return id;
    }

    /// <summary>
    /// The condition is checked before any delay, so one that already holds returns at once.
    /// Otherwise it polls every 200 ms and fails once the deadline is passed, which is 40 seconds
    /// by default.
    /// </summary>
    internal static async Task Until(Func<Task<bool>> condition, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(200);
        }
    }

    private async Task<JsonElement> Held(Guid measurementId)
    {
        var response = await _cloudHttp.GetAsync($"admin/measurements/{measurementId}");
        // On a non-success status (for example before the measurement has synced, or after it was
        // deleted) a default JsonElement is returned. Its ValueKind is Undefined, which Count
        // reads as zero.
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonElement>() : default;
    }

    private static int Count(JsonElement held, string name) =>
        held.ValueKind == JsonValueKind.Object && held.GetProperty(name).ValueKind == JsonValueKind.Array ? held.GetProperty(name).GetArrayLength() : 0;

    private async Task<RemoteCommandResult> Command(Guid instanceId, string command, object? payload = null, string? payloadJson = null)
    {
        // Only one of payload and payloadJson is set by callers, and the other goes as null.
        // EnsureSuccessStatusCode means refusals come back in ErrorCode, not as HTTP errors.
        var response = await _cloudHttp.PostAsJsonAsync($"admin/instances/{instanceId}/command", new { command, payload, payloadJson });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<RemoteCommandResult>())!;
    }

    private async Task<MeasurementMeta> CreateUplinkMeasurement(string name)
    {
        // EnableCloudUplink is true so that the uplink takes up the new measurement.
        var measurement = new MeasurementMeta { Id = Guid.NewGuid(), Name = name, ValueProfile = ValueProfile.Default, EnableCloudUplink = true };
        await _sp.GetRequiredService<IMeasurementCommands>().Create(measurement);
        return measurement;
    }

    [Fact]
    public async Task Uplink_sends_a_recording_measurement_and_its_live_data_to_the_cloud()
    {
        var instanceId = await Register();
        var measurement = await CreateUplinkMeasurement("Uplink");
        var meter = _sp.GetRequiredService<IMeterCommands>();
        // Activation must succeed before Start can record into this measurement.
        Assert.True((await meter.Activate(measurement.Id)).Success);
        Assert.True((await meter.Start()).Success);
        // What the leveler stores each interval while it levels.
        await _sp.GetRequiredService<IMeasurementStore>().StoreLevelingStatistics(measurement.Id, measurement.DayBoundary,
            new LevelingStatistics { StatisticsTo = DateTimeOffset.Now, LevelingCycles = 3, Mode = LevelerModes.Off });

        // Waits until the cloud holds one recording in the meta, at least two intervals and
        // events, and exactly the one set of leveling statistics stored above.
        await Until(async () =>
        {
            var held = await Held(measurement.Id);
            return held.ValueKind == JsonValueKind.Object && held.GetProperty("meta").ValueKind == JsonValueKind.Object
                && held.GetProperty("meta").GetProperty("recordings").GetArrayLength() == 1
                && Count(held, "intervals") >= 2 && Count(held, "events") >= 2 && Count(held, "levelingStats") == 1;
        });
        // The registered instance is found in the cloud's admin state, where the uplink's live
        // state and live value show up.
        var instance = (await _cloudHttp.GetFromJsonAsync<JsonElement>("admin/state")).GetProperty("instances").EnumerateArray()
            .Single(i => i.GetProperty("id").GetGuid() == instanceId);
        Assert.Equal(measurement.Id, instance.GetProperty("liveState").GetProperty("currentMeasurementId").GetGuid());
        Assert.Equal((int)RecordingState.Measuring, instance.GetProperty("liveState").GetProperty("recordingState").GetInt32());
        // The level comes from the shared sensor, so the check only asks that it is above 50.
        Assert.True(instance.GetProperty("liveValue").GetProperty("leqA").GetDecimal() > 50);

        Assert.True((await meter.Stop()).Success);
        var status = _sp.GetRequiredService<IUplink>().Status;
        // The status object is read once, but GetStatusEntry is called on each poll. The wait ends
        // when nothing is left pending for this measurement.
        await Until(() => Task.FromResult(status.GetStatusEntry(measurement.Id) is { PendingIntervals: 0, PendingEvents: 0, RecordingSyncsPending: 0 }));
    }

    [Fact]
    public async Task Uplink_retries_after_5xx_reconnects_after_401_and_stops_a_refused_measurement()
    {
        await Register();
        var uplink = _sp.GetRequiredService<IUplink>();
        var states = new List<ConnectionState>();
        // StatusChanged fires on the worker's thread, hence the lock. Recording every state
        // catches an AuthenticationFailed that may already be gone by the time it is polled.
        uplink.Status.StatusChanged += (_, e) => { lock (states) states.Add(e.ConnectionState); };
        var store = _sp.GetRequiredService<IMeasurementStore>();
        var progress = _sp.GetRequiredService<IUploadProgressStore>();
        var measurement = await CreateUplinkMeasurement("Statuses");
        // Activating queues the measurement for upload (without recording).
        Assert.True((await _sp.GetRequiredService<IMeterCommands>().Activate(measurement.Id)).Success);
        // Starting ten minutes back keeps every interval recorded below in the past, one minute
        // apart.
        var t0 = DateTimeOffset.Now.AddMinutes(-10);
        // Record(1) stores a 60-second interval at t0 plus one minute, Record(2) one at t0 plus
        // two minutes, and so on.
        Task Record(int minute) => store.StoreMeasurementData(measurement.Id, measurement.DayBoundary, new Interval(t0.AddMinutes(minute), 60,
            StateFlags.Ok, 60, 70, 80, 65, 75, 85, new decimal[31], new decimal[31], 1, 1, []));

        // The worker rewrites the progress file while it is read here; a read that meets the write is tried again.
        async Task<int?> Refused()
        {
            while (true)
                try { return (await progress.GetUploadProgress(measurement.Id))!.Refused; }
                catch (IOException) { await Task.Delay(50); }
        }

        // 5xx: retried later, nothing marked.
        _gateway.UploadStatus = HttpStatusCode.ServiceUnavailable;
        await Record(1);
        // Failure is cleared only after at least one upload has really met the 503.
        await Until(() => Task.FromResult(_gateway.Failed > 0));
        _gateway.UploadStatus = null;
        await Until(async () => Count(await Held(measurement.Id), "intervals") == 1);
        // A null Refused shows the 5xx left no mark on the measurement.
        Assert.Null(await Refused());

        // 401: the session counts as failed and the worker connects again.
        _gateway.UploadStatus = HttpStatusCode.Unauthorized;
        await Record(2);
        // By the time of a poll the state may already have moved back toward Online, so either the
        // current state or the recorded history is accepted.
        await Until(() => Task.FromResult(uplink.Status.ConnectionState == ConnectionState.AuthenticationFailed || states.Contains(ConnectionState.AuthenticationFailed)));
        _gateway.UploadStatus = null;
        await Until(async () => Count(await Held(measurement.Id), "intervals") == 2);

        // Another 4xx (the measurement was deleted in the cloud: 410): refused, and no longer uploaded.
        (await _cloudHttp.DeleteAsync($"admin/measurements/{measurement.Id}")).EnsureSuccessStatusCode();
        await Record(3);
        await Until(async () => await Refused() == 410);
        // The third interval was refused and not retried, so the cloud still holds two.
        Assert.Equal(2, Count(await Held(measurement.Id), "intervals"));
    }

    [Fact]
    public async Task Uplink_switched_off_and_on_resumes_from_what_the_cloud_holds()
    {
        await Register();
        var store = _sp.GetRequiredService<IMeasurementStore>();
        var progress = _sp.GetRequiredService<IUploadProgressStore>();
        var commands = _sp.GetRequiredService<IMeasurementCommands>();
        var m = await CreateUplinkMeasurement("Resume");
        // An interval and its leveling statistics that ended on a whole second.
        var to = DateTimeOffset.Now;
        // The timestamp is cut back to a whole second: 12:00:00.4567890 loses 4,567,890 ticks and
        // becomes 12:00:00.0000000.
        to = to.AddTicks(-to.Ticks % TimeSpan.TicksPerSecond);
        await store.StoreMeasurementData(m.Id, m.DayBoundary, new Interval(to, 60,
            StateFlags.Ok, 60, 70, 80, 65, 75, 85, new decimal[31], new decimal[31], 1, 1, []));
        await store.StoreLevelingStatistics(m.Id, m.DayBoundary, new LevelingStatistics { StatisticsTo = to, LevelingCycles = 3, Mode = LevelerModes.Off });
        // Done: the meta synced and the leveling statistics (the last data of a cycle) uploaded; the file may be mid-write.
        async Task<bool> Done()
        {
            try { return await progress.GetUploadProgress(m.Id) is { MeasurementMetaSyncPending: false, LastLevelingStatsUploaded: not null }; }
            catch (IOException) { return false; }
        }

        // The update keeps name, day boundary and offsets and changes only the boolean in the
        // fourth argument. Here it is true.
        await commands.Update(m.Id, new MeasurementUpdate(m.Name, m.DayBoundary, m.Offsets, true));
        await Until(Done);
        // Each kind of data is held exactly once after the first cycle.
        Assert.Equal((1, 1, 1), (Count(await Held(m.Id), "intervals"), Count(await Held(m.Id), "events"), Count(await Held(m.Id), "levelingStats")));
        await commands.Update(m.Id, new MeasurementUpdate(m.Name, m.DayBoundary, m.Offsets, false));
        // Upload calls are counted after switching off, so any re-sending after switching back on
        // would raise the count.
        var uploads = _gateway.Uploads;
        await commands.Update(m.Id, new MeasurementUpdate(m.Name, m.DayBoundary, m.Offsets, true));
        await Until(Done);
        // The meta sync answers what the cloud holds: nothing is sent again.
        Assert.Equal(uploads, _gateway.Uploads);
    }

    [Fact]
    public async Task Remote_commands_from_the_cloud_run_on_the_program_and_answer_their_results()
    {
        var instanceId = await Register();
        var id = Guid.NewGuid();
        // The instance is registered, so the command reaches the program, but the program refuses
        // it while remote control is off in preferences.
        Assert.Equal("remote-control-disabled", (await Command(instanceId, "get-measurements")).ErrorCode);
        await Prefs(p => p.RemoteControlEnabled = true);

        // Because activate is true, the created measurement becomes the meter's current
        // measurement straight away.
        Assert.True((await Command(instanceId, "create", new { measurementId = id, name = "Remote", dayBoundary = "06:00:00", activate = true })).Success);
        var slm = _sp.GetRequiredService<ISoundLevelMeter>();
        Assert.Equal(id, slm.CurrentMeasurement?.Id);
        Assert.True((await Command(instanceId, "start")).Success);
        // The state is already Measuring when the command's answer arrives.
        Assert.Equal(RecordingState.Measuring, slm.State);
        // Offsets can only be changed when stopped (the next test gets not-stopped while
        // measuring), so stop comes first.
        Assert.True((await Command(instanceId, "stop")).Success);
        Assert.True((await Command(instanceId, "update-offsets", new { measurementId = id, offsets = new { dbA = 1.5, dbC = 0, dbZ = 0 } })).Success);
        Assert.True((await Command(instanceId, "add-comment", new { measurementId = id, text = "from the cloud" })).Success);

        var store = _sp.GetRequiredService<IMeasurementStore>();
        Assert.Equal(1.5m, (await store.GetMeasurement(id))!.Offsets.DbA);
        var events = await _sp.GetRequiredService<IEventStore>().GetEvents(id);
        // The comment is stored as a user event whose origin is marked Remote.
        Assert.Contains(events, e => e is UserEvent { Text: "from the cloud" } && e.Origin?.Kind == EventOriginKind.Remote);
        var list = await Command(instanceId, "get-measurements");
        // DataJson holds a JSON array of measurements; the one created above must be listed as
        // active.
        var item = JsonDocument.Parse(list.DataJson!).RootElement.EnumerateArray().Single(m => m.GetProperty("id").GetGuid() == id);
        Assert.True(item.GetProperty("isActive").GetBoolean());
        Assert.Equal("unknown-command", (await Command(instanceId, "self-destruct")).ErrorCode);
    }

    [Fact]
    public async Task Remote_edits_are_refused_while_measuring_on_completed_measurements_and_for_bad_payloads()
    {
        var instanceId = await Register();
        await Prefs(p => p.RemoteControlEnabled = true);
        var live = await CreateUplinkMeasurement("Live");
        var closed = await CreateUplinkMeasurement("Closed");
        // Completing one measurement beforehand provides the measurement-completed refusal below.
        await _sp.GetRequiredService<IMeasurementCommands>().Complete(closed.Id);
        var offsets = new { dbA = 1, dbC = 0, dbZ = 0 };

        Assert.True((await Command(instanceId, "activate", new { measurementId = live.Id })).Success);
        Assert.True((await Command(instanceId, "start")).Success);
        // Each refusal comes back as an error code in a successful HTTP answer, covering running,
        // completed, unknown and malformed cases in turn.
        Assert.Equal("not-stopped", (await Command(instanceId, "update-offsets", new { measurementId = live.Id, offsets })).ErrorCode);
        Assert.Equal("measurement-completed", (await Command(instanceId, "update-offsets", new { measurementId = closed.Id, offsets })).ErrorCode);
        Assert.Equal("measurement-not-found", (await Command(instanceId, "complete", new { measurementId = Guid.NewGuid() })).ErrorCode);
        Assert.Equal("invalid-payload", (await Command(instanceId, "update-offsets", payloadJson: "{not json")).ErrorCode);
        // Well-formed JSON null is refused the same way as broken JSON.
        Assert.Equal("invalid-payload", (await Command(instanceId, "activate", payloadJson: "null")).ErrorCode);
        // Stopping leaves the meter idle for DisposeAsync.
        Assert.True((await Command(instanceId, "stop")).Success);
    }

    [Fact]
    public async Task Telemetry_uploads_the_startup_and_log_entries()
    {
        // Created, the service reloads the buffer that earlier tests left in the shared data folder;
        // those entries would fill the first upload, so they are drained after it exists.
        var startCount = _sp.GetRequiredService<ITelemetryStateStore>().LoadState().AppStartCounter + 1;
        var telemetryService = _sp.GetRequiredService<ITelemetry>();
        var buffer = _sp.GetRequiredService<TelemetryBuffer>();
        // Draining must come after the service is resolved on the line above, because resolving it
        // is what reloads the old buffer.
        while (buffer.TryDequeue(out _)) { }
        telemetryService.RegisterStartup();
        _sp.GetRequiredService<ILogger<CloudJobTests>>().LogWarning("Telemetry test entry");
        // The provider is not a host, so hosted services (the telemetry upload among them) are
        // started and later stopped by hand.
        foreach (var service in _sp.GetServices<IHostedService>()) await service.StartAsync(CancellationToken.None);

        await Until(async () => (await _cloudHttp.GetFromJsonAsync<JsonElement>("admin/telemetry")).GetArrayLength() > 0);
        // The telemetry service creates the instance id on its first upload.
        var instanceId = (await _sp.GetRequiredService<IUserPreferencesStore>().GetUserPreferences()).SenseGatewayInstanceId;
        // Single asserts there was exactly one telemetry upload.
        var telemetry = (await _cloudHttp.GetFromJsonAsync<JsonElement>("admin/telemetry")).EnumerateArray().Single();
        Assert.Equal(instanceId, telemetry.GetProperty("instanceId").GetGuid());
        var entries = telemetry.GetProperty("entries").EnumerateArray().Select(e => e.GetRawText()).ToList();
        Assert.Contains(entries, e => e.Contains("Telemetry test entry"));
        // The trailing comma makes the count match exactly: an expected 12 does not match a
        // reported 123.
        Assert.Contains(entries, e => e.Contains(Environment.MachineName) && e.Contains($"\"appStartCount\":{startCount},"));
        foreach (var service in _sp.GetServices<IHostedService>()) await service.StopAsync(CancellationToken.None);
    }
}

/// <summary>Cloud registration through the web host's UI routes (TorvaVia.WebApi), against the cloud stand-in.</summary>
[Collection(TestWebHost.Collection)]
public class CloudRegistrationTests
{
    /// <summary>
    /// Base path of the web host's UI routes used below.
    /// </summary>
    private const string Ui = "/api/ui/v1";

    [Fact]
    public async Task Registration_confirmed_in_the_cloud_stores_the_key_and_unregister_removes_it_on_both_sides()
    {
        var stateDir = Directory.CreateTempSubdirectory("cloud-reg").FullName;
        // Same cloud setup as InitializeAsync, but owned by this test alone, with its own folder
        // deleted at the end.
        var cloud = CloudApp.Build(["--Cloud:HttpPort=0", "--Cloud:HttpsPort=0", $"--Cloud:StateDir={stateDir}"]);
        await cloud.StartAsync();
        using var cloudHttp = new HttpClient { BaseAddress = CloudApp.Addresses(cloud).Http };
        // The web host's gateway client is pointed at this cloud.
        await using var app = await TestWebHost.StartAsync(services: s =>
            s.Configure<SenseGatewayClientOptions>(o => o.BaseUri = cloudHttp.BaseAddress));
        var ui = app.UiClient();

        var registration = await (await ui.PostAsync($"{Ui}/cloud/registration", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Only the first 11 characters of the Base64 QR code image are compared.
        Assert.Equal("iVBORw0KGgo", registration.GetProperty("qrCodePng").GetString()![..11]);
        // The check reports unconfirmed until the confirmation link has been fetched.
        Assert.False((await (await ui.PostAsync($"{Ui}/cloud/registration/check", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("confirmed").GetBoolean());
        (await cloudHttp.GetAsync(registration.GetProperty("confirmationLink").GetString())).EnsureSuccessStatusCode();
        Assert.True((await (await ui.PostAsync($"{Ui}/cloud/registration/check", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("confirmed").GetBoolean());

        // The stored key starts the uplink, which then reports the instance as registered.
        await CloudJobTests.Until(async () => (await ui.GetFromJsonAsync<JsonElement>($"{Ui}/cloud")).GetProperty("registered").GetBoolean());
        // The instance id the program stored must be the one the cloud knows it by.
        var instanceId = (await app.Services.GetRequiredService<IUserPreferencesStore>().GetUserPreferences()).SenseGatewayInstanceId;
        Assert.Equal(instanceId, (await ui.GetFromJsonAsync<JsonElement>($"{Ui}/cloud/instance")).GetProperty("id").GetGuid());
        // A successful switch answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await ui.PutAsJsonAsync($"{Ui}/cloud/remote-control", new { enabled = true })).StatusCode);
        var state = await ui.GetFromJsonAsync<JsonElement>($"{Ui}/cloud");
        Assert.True(state.GetProperty("registered").GetBoolean() && state.GetProperty("remoteControlEnabled").GetBoolean());
        // Remote control is turned off again before unregistering.
        await ui.PutAsJsonAsync($"{Ui}/cloud/remote-control", new { enabled = false });

        // Unregistering reports that the cloud side was removed as well; the cloud then lists no
        // instances.
        var unregistered = await (await ui.DeleteAsync($"{Ui}/cloud/registration")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(unregistered.GetProperty("cloudUnregistered").GetBoolean());
        await CloudJobTests.Until(async () => !(await ui.GetFromJsonAsync<JsonElement>($"{Ui}/cloud")).GetProperty("registered").GetBoolean());
        Assert.Equal(0, (await cloudHttp.GetFromJsonAsync<JsonElement>("admin/state")).GetProperty("instances").GetArrayLength());

        // With the cloud down a registration cannot start.
        await cloud.DisposeAsync();
        // With the cloud disposed, starting a registration answers 503 from the web host.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await ui.PostAsync($"{Ui}/cloud/registration", null)).StatusCode);
        Directory.Delete(stateDir, true);
    }
}
