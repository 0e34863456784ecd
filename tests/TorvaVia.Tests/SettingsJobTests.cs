using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Update;

using static TorvaVia.Tests.TestWebHost;

namespace TorvaVia.Tests;

/// <summary>
/// The settings jobs through the UI API of the web host as the desktop host builds it (TestWebHost):
/// live stream, live screens, value profile templates, language, autonomous mode, privacy policy, update.
/// </summary>
[Collection(TestWebHost.Collection)]
public class SettingsJobTests
{
    /// <summary>
    /// Used only to build the websocket URI; Send adds the same prefix to REST paths itself.
    /// </summary>
    private const string Ui = "/api/ui/v1";
    /// <summary>
    /// Id of a template these tests treat as built-in, so PUT and DELETE on it must answer 409.
    /// </summary>
    private const string BuiltInTemplate = "cafeaffe-5ffb-4d86-9fd9-f85a1ef83aa0";

    private static async Task<WebApplication> StartWithSensor()
    {
        var (sensors, _, _) = await SharedStandInSensor.Get();
        return await TestWebHost.StartAsync(services: s => s.AddSingleton(sensors));
    }

    /// <summary>
    /// Creates a measurement with a midnight day boundary, requires 201 Created and returns the
    /// "id" of the reply.
    /// </summary>
    private static async Task<string> CreateMeasurement(HttpClient ui) =>
        (await Send(ui, HttpMethod.Post, "/measurements", new { name = "Settings", dayBoundary = "00:00" }, HttpStatusCode.Created))
        .GetProperty("id").GetString()!;

    /// <summary>
    /// Does a read, change and save on the store outside the API, so a test can set a value the API
    /// would refuse (an empty key) or reset fields in a finally block.
    /// </summary>
    private static async Task Prefs(WebApplication app, Action<UserPreferences> change)
    {
        var store = app.Services.GetRequiredService<IUserPreferencesStore>();
        var prefs = await store.GetUserPreferences();
        change(prefs);
        await store.SaveUserPreferences(prefs);
    }

    /// <summary>
    /// Default serializer options keep the lower-case anonymous property names as written, and
    /// endOfMessage true sends each message as one complete text frame.
    /// </summary>
    private static Task WsSend(WebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message of the type, skipping others (each fits one frame here).</summary>
    private static async Task<JsonElement> WsReceive(WebSocket ws, string type, Func<JsonElement, bool>? match = null)
    {
        // Each receive fills at most this buffer, and only the result.Count bytes it got are
        // parsed.
        var buffer = new byte[64 * 1024];
        // One deadline covers the whole wait, not each message, so a stream of messages that never
        // match still ends after 20 s with a cancellation exception.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, timeout.Token);
            var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
            // A message counts only if its type matches and, when a predicate is given, its "data"
            // passes it. Others are dropped, so an earlier snapshot cannot satisfy a later wait.
            if (message.GetProperty("type").GetString() == type && (match == null || match(message.GetProperty("data"))))
                return message;
        }
    }

    [Fact]
    public async Task Live_stream_sends_snapshots_pong_meter_changes_and_live_values()
    {
        await using var app = await StartWithSensor();
        var ui = app.UiClient();
        var id = await CreateMeasurement(ui);
        using var ws = await app.GetTestServer().CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost" + Ui + "/ws"), CancellationToken.None);

        // The unknown topic is sent on purpose next to real ones, and the stream must keep
        // working. Live spectrum is switched off, which is why leqSpectrum is expected to be null
        // below.
        await WsSend(ws, new { op = "subscribe", topics = new[] { "meter", "live", "no-such-topic" }, options = new { live = new { spectrum = false } } });
        var snapshot = await WsReceive(ws, "meter");
        Assert.True(snapshot.GetProperty("data").GetProperty("sensorConnected").GetBoolean());
        // A pong proves the socket still handles operations after the mixed subscription.
        await WsSend(ws, new { op = "ping" });
        await WsReceive(ws, "pong");

        await Send(ui, HttpMethod.Post, $"/measurements/{id}/activate");
        // Activation must push a meter change carrying the new measurement id; the predicate skips
        // the earlier snapshot.
        await WsReceive(ws, "meter", d => d.GetProperty("currentMeasurementId").GetString() == id);
        await Send(ui, HttpMethod.Post, "/meter/start");
        // Stopping and deactivating sit in finally so a failed assertion does not leave the shared
        // meter measuring for later tests.
        try
        {
            await WsReceive(ws, "meter", d => d.GetProperty("state").GetString() == "measuring");
            var live = (await WsReceive(ws, "live")).GetProperty("data");
            // The shared stand-in sensor plays 62 dB(A), swaying by 1 dB.
            Assert.InRange(live.GetProperty("leqA").GetDecimal(), 60.9m, 63.1m);
            Assert.Equal(JsonValueKind.Null, live.GetProperty("leqSpectrum").ValueKind);
        }
        finally
        {
            // The meter is stopped before the measurement is deactivated.
            await Send(ui, HttpMethod.Post, "/meter/stop");
            await Send(ui, HttpMethod.Post, "/meter/deactivate");
        }
        // After deactivation a meter message with a null measurement id must follow.
        await WsReceive(ws, "meter", d => d.GetProperty("currentMeasurementId").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public async Task Live_screens_are_created_read_changed_and_deleted_but_built_in_and_bad_grids_refused()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        // Takes the id of the first screen the list marks as built-in, for the 409 checks further
        // down.
        var builtIn = (await Send(ui, HttpMethod.Get, "/live-screens", expected: HttpStatusCode.OK)).EnumerateArray()
            .First(s => s.GetProperty("isBuiltIn").GetBoolean()).GetProperty("id").GetString();
        // Without x, all placement fields are null. With x, both x and y take that value and the
        // size is 4×2, so Widget(key, 8) gives x 8, y 8, width 4, height 2.
        object Widget(string key, int? x = null) => new { widgetKey = key, size = 2, x, y = x, width = x is null ? null : (int?)4, height = x is null ? null : (int?)2 };

        // A widget key the server refuses gives 400.
        await Send(ui, HttpMethod.Post, "/live-screens", new { name = "Bad", widgets = new[] { Widget("Numeric_45_Leq_A") } }, HttpStatusCode.BadRequest);
        // With x and y at 9 and width 4 the widget reaches 13 and is refused, while 8 (reaching
        // 12) is accepted on the next call.
        await Send(ui, HttpMethod.Post, "/live-screens", new { name = "Bad", widgets = new[] { Widget("Numeric_60_Leq_A", 9) } }, HttpStatusCode.BadRequest);
        // The padded name is stored trimmed, as the "Stage" check shows.
        var id = (await Send(ui, HttpMethod.Post, "/live-screens", new { name = " Stage ", widgets = new[] { Widget("Numeric_60_Leq_A", 8) } },
            HttpStatusCode.Created)).GetProperty("id").GetString();
        var screen = await Send(ui, HttpMethod.Get, $"/live-screens/{id}", expected: HttpStatusCode.OK);
        Assert.Equal("Stage", screen.GetProperty("name").GetString());
        Assert.Equal(8, screen.GetProperty("widgets")[0].GetProperty("x").GetInt32());

        // A full replace with one unplaced widget, answered with the default 204.
        await Send(ui, HttpMethod.Put, $"/live-screens/{id}", new { name = "Bar", widgets = new[] { Widget("Graph_Spectrum") } });
        screen = await Send(ui, HttpMethod.Get, $"/live-screens/{id}", expected: HttpStatusCode.OK);
        Assert.Equal("Graph_Spectrum", screen.GetProperty("widgets")[0].GetProperty("widgetKey").GetString());
        // The list must show the renamed screen too, not just the single read.
        Assert.Contains((await Send(ui, HttpMethod.Get, "/live-screens", expected: HttpStatusCode.OK)).EnumerateArray(), s => s.GetProperty("name").GetString() == "Bar");

        // Built-in screens answer 409 to both update and delete.
        await Send(ui, HttpMethod.Put, $"/live-screens/{builtIn}", new { name = "X", widgets = Array.Empty<object>() }, HttpStatusCode.Conflict);
        await Send(ui, HttpMethod.Delete, $"/live-screens/{builtIn}", expected: HttpStatusCode.Conflict);
        await Send(ui, HttpMethod.Delete, $"/live-screens/{id}");
        // After the delete the screen is gone (404), which also cleans up the shared data folder.
        await Send(ui, HttpMethod.Get, $"/live-screens/{id}", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Value_profile_templates_are_created_changed_and_deleted_but_built_in_and_invalid_refused()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        // Every template gets the padded name " Club " and one value with an upper limit.
        object Template(string spec, decimal limit) => new { name = " Club ", valueProfile = new { values = new[] { new { valueSpec = spec, upperLimit = limit } } } };

        // The spec "Leq_Q_60" is refused with 400, while "Leq_A_60" on the next line is created.
        await Send(ui, HttpMethod.Post, "/value-profile-templates", Template("Leq_Q_60", 96), HttpStatusCode.BadRequest);
        var id = (await Send(ui, HttpMethod.Post, "/value-profile-templates", Template("Leq_A_60", 96), HttpStatusCode.Created)).GetProperty("id").GetString();
        // The update replaces both the spec and the limit, and the name read back is trimmed.
        await Send(ui, HttpMethod.Put, $"/value-profile-templates/{id}", Template("Leq_A_5", 99));
        var template = await Send(ui, HttpMethod.Get, $"/value-profile-templates/{id}", expected: HttpStatusCode.OK);
        Assert.Equal("Club", template.GetProperty("name").GetString());
        Assert.False(template.GetProperty("isBuiltIn").GetBoolean());
        Assert.Equal("Leq_A_5", template.GetProperty("valueProfile").GetProperty("values")[0].GetProperty("valueSpec").GetString());

        // Built-in templates answer 409 to update and delete.
        await Send(ui, HttpMethod.Put, $"/value-profile-templates/{BuiltInTemplate}", Template("Leq_A_60", 96), HttpStatusCode.Conflict);
        await Send(ui, HttpMethod.Delete, $"/value-profile-templates/{BuiltInTemplate}", expected: HttpStatusCode.Conflict);
        await Send(ui, HttpMethod.Delete, $"/value-profile-templates/{id}");
        // A second delete of the same id gives 404.
        await Send(ui, HttpMethod.Delete, $"/value-profile-templates/{id}", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Language_switches_the_localizer_to_the_po_catalog_and_back()
    {
        // The catalog goes in the output folder's Localization/de.po and is written before the
        // host starts; its one entry maps a format string that keeps its {0} placeholder.
        var po = Path.Combine(AppContext.BaseDirectory, "Localization", "de.po");
        Directory.CreateDirectory(Path.GetDirectoryName(po)!);
        await File.WriteAllTextAsync(po, "msgid \"{0} - Day Overview\"\nmsgstr \"{0} - Tagesübersicht\"\n");
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        try
        {
            // Upper-case "DE" is refused with 400, and only lower-case "de" is accepted.
            await Send(ui, HttpMethod.Put, "/settings/language", new { locale = "DE" }, HttpStatusCode.BadRequest);
            await Send(ui, HttpMethod.Put, "/settings/language", new { locale = "de" });
            Assert.Equal("de", (await Send(ui, HttpMethod.Get, "/settings/language", expected: HttpStatusCode.OK)).GetProperty("locale").GetString());
            Assert.Equal("de", (await Send(ui, HttpMethod.Get, "/system", expected: HttpStatusCode.OK)).GetProperty("appLocale").GetString());
            var localizer = app.Services.GetRequiredService<IStringLocalizer>();
            // The argument is filled into the translated format, so "Stage" lands before
            // "Tagesübersicht".
            Assert.Equal("Stage - Tagesübersicht", localizer["{0} - Day Overview", "Stage"].Value);

            // An empty locale clears the setting, which then reads back as null, and the localizer
            // falls back to the msgid text.
            await Send(ui, HttpMethod.Put, "/settings/language", new { locale = "" });
            Assert.Equal(JsonValueKind.Null, (await Send(ui, HttpMethod.Get, "/settings/language", expected: HttpStatusCode.OK)).GetProperty("locale").ValueKind);
            Assert.Equal("Stage - Day Overview", localizer["{0} - Day Overview", "Stage"].Value);
        }
        finally
        {
            // Resets the stored preference and the live switcher separately, then removes the
            // catalog, so hosts started later in the collection run without German.
            await Prefs(app, p => p.AppLocale = null);
            app.Services.GetRequiredService<ILocaleSwitcher>().SetLocale(null!);
            File.Delete(po);
        }
    }

    [Fact]
    public async Task Autonomous_mode_starts_its_measurement_on_request_and_at_launch()
    {
        // Not "await using", because the variable is replaced by a second host mid-test; finally
        // disposes whichever host is current.
        var app = await StartWithSensor();
        try
        {
            var ui = app.UiClient();
            // Starting before the mode is set up gives 409.
            await Send(ui, HttpMethod.Post, "/settings/autonomous-mode/start", expected: HttpStatusCode.Conflict);
            // The auto-start mode without a measurement id is refused with 400.
            await Send(ui, HttpMethod.Put, "/settings/autonomous-mode", new { mode = "autoStartMeasurement", measurementId = (string?)null }, HttpStatusCode.BadRequest);
            var id = await CreateMeasurement(ui);
            await Send(ui, HttpMethod.Put, "/settings/autonomous-mode", new { mode = "autoStartMeasurement", measurementId = id });
            Assert.Equal(id, (await Send(ui, HttpMethod.Get, "/settings/autonomous-mode", expected: HttpStatusCode.OK)).GetProperty("measurementId").GetString());

            // A manual start must leave the meter measuring on the configured measurement.
            await Send(ui, HttpMethod.Post, "/settings/autonomous-mode/start");
            var meter = await Send(ui, HttpMethod.Get, "/meter", expected: HttpStatusCode.OK);
            Assert.Equal("measuring", meter.GetProperty("state").GetString());
            Assert.Equal(id, meter.GetProperty("currentMeasurementId").GetString());
            // A second start while it is already measuring gives 409.
            await Send(ui, HttpMethod.Post, "/settings/autonomous-mode/start", expected: HttpStatusCode.Conflict);
            await Send(ui, HttpMethod.Post, "/meter/stop");
            // The mode is stored in the shared data folder, so the next host started on it reads
            // it at launch.
            await app.DisposeAsync();

            // A new launch with the mode on and the sensor present starts the measurement by itself.
            app = await StartWithSensor();
            meter = await Send(app.UiClient(), HttpMethod.Get, "/meter", expected: HttpStatusCode.OK);
            Assert.Equal("measuring", meter.GetProperty("state").GetString());
            Assert.Equal(id, meter.GetProperty("currentMeasurementId").GetString());
            await Send(app.UiClient(), HttpMethod.Post, "/meter/stop");
            await Send(app.UiClient(), HttpMethod.Post, "/meter/deactivate");
        }
        finally
        {
            // Switches the mode off through the store before disposing, so other tests' hosts do
            // not start measuring on their own.
            await Prefs(app, p => { p.AutonomousMode = UserPreferences.AutonomousModes.Off; p.AutonomousModeMeasurementId = null; });
            await app.DisposeAsync();
        }
    }

    [Fact]
    public async Task Update_runs_the_updater_and_the_channel_is_saved()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        try
        {
            // The channel is checked twice, through the API as a boolean and in the store as the
            // string "beta".
            await Send(ui, HttpMethod.Put, "/settings/update-channel", new { beta = true });
            Assert.True((await Send(ui, HttpMethod.Get, "/settings/update-channel", expected: HttpStatusCode.OK)).GetProperty("beta").GetBoolean());
            Assert.Equal("beta", (await app.Services.GetRequiredService<IUserPreferencesStore>().GetUserPreferences()).UpdateChannel);

            // The test host's updater is the core's DummyUpdater, which always offers 42.42.42.
            Assert.Equal("42.42.42", (await Send(ui, HttpMethod.Get, "/update", expected: HttpStatusCode.OK)).GetProperty("availableVersion").GetString());
            // The update runs in the background and is answered with 202; a second request while
            // it runs gives 409.
            await Send(ui, HttpMethod.Post, "/update", expected: HttpStatusCode.Accepted);
            await Send(ui, HttpMethod.Post, "/update", expected: HttpStatusCode.Conflict);
            JsonElement state;
            // Polls every 200 ms until "running" turns false, failing if that takes more than 30
            // s; the last reply stays in state.
            for (var end = DateTime.UtcNow.AddSeconds(30); (state = await Send(ui, HttpMethod.Get, "/update", expected: HttpStatusCode.OK)).GetProperty("running").GetBoolean(); await Task.Delay(200))
                Assert.True(DateTime.UtcNow < end, "the update did not end");
            // The finished run reports the "install" step at 99.
            Assert.Equal("install", state.GetProperty("step").GetString());
            Assert.Equal(99, state.GetProperty("progress").GetInt32());
        }
        finally
        {
            // Restores the default channel in the shared preferences.
            await Send(ui, HttpMethod.Put, "/settings/update-channel", new { beta = false });
        }
    }

    [Fact]
    public async Task Update_checks_go_on_after_a_check_fails()
    {
        // Built without a host, so only the worker and the failing updater take part.
        var worker = new UpdateWorker(new OfflineUpdater(), NullLogger<UpdateWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        // The first check fails (offline); the worker then waits for the next one instead of ending.
        await Assert.ThrowsAsync<TimeoutException>(() => worker.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(2)));
        // Stops the background loop so it does not outlive the test.
        await worker.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Claims update support but fails every check with a faulted task; UpdateToLatest does
    /// nothing.
    /// </summary>
    private sealed class OfflineUpdater : IUpdater
    {
        public bool SupportsUpdates => true;
        public bool SelfUpdating => true;
        public string? ManualUpdateInstructions => null;
        public string? IssueDetails => null;
        public Task<string?> CheckForUpdates() => Task.FromException<string?>(new HttpRequestException("offline"));
        public Task UpdateToLatest(Action<(int? Percent, UpdateStep Step)> progressReport) => Task.CompletedTask;
    }

    [Fact]
    public async Task Preferences_repair_a_missing_key_and_the_privacy_answer_is_stored()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        // Writes an empty key straight to the store, and the next read must come back with a
        // 10-character key.
        await Prefs(app, p => p.ApiKey = "");
        var key = (await app.Services.GetRequiredService<IUserPreferencesStore>().GetUserPreferences()).ApiKey;
        Assert.Equal(10, key!.Length);

        // A PIN with a letter in it is refused with 400, so nothing is stored.
        await Send(ui, HttpMethod.Put, "/settings/operator-pin", new { pin = "12a4" }, HttpStatusCode.BadRequest);
        try
        {
            await Send(ui, HttpMethod.Put, "/privacy-policy", new { accepted = true });
            Assert.True((await Send(ui, HttpMethod.Get, "/system", expected: HttpStatusCode.OK)).GetProperty("privacyPolicyAccepted").GetBoolean());
        }
        finally
        {
            // Sets the answer back to false for the other tests on the shared data folder.
            await Send(ui, HttpMethod.Put, "/privacy-policy", new { accepted = false });
        }
    }
}
