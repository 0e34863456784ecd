using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using TorvaVia.API;

namespace TorvaVia.Tests;

/// <summary>
/// The external API as the desktop host starts it (its own server on the preferences port, TorvaVia.App.MacOS Program.Run),
/// switched through the UI settings; the open-URL route and the SPA. Key checks are in WebApiTests.
/// </summary>
[Collection(TestWebHost.Collection)]
public class ExternalApiJobTests
{
    private const string Ui = "/api/ui/v1";
    /// <summary>
    /// The same key is sent to the settings route and as the X-Api-Key header on every external
    /// call.
    /// </summary>
    private const string Key = "job-key-1";

    private static async Task<WebApplication> Start(bool sensor = false)
    {
        var sensors = sensor ? (await SharedStandInSensor.Get()).Discovery : null;
        // InitializeStandalone runs during host start and gives the API its own server instead of
        // mapping it into the host.
        return await TestWebHost.StartAsync(a => a.Services.GetRequiredService<ITorvaViaAPI>().InitializeStandalone(),
            s => { if (sensors != null) s.AddSingleton(sensors); });
    }

    /// <summary>Sets mode and port through the UI; returns a client of the external API with the key.</summary>
    private static async Task<HttpClient> ExternalApi(HttpClient ui, string mode, int port)
    {
        // The mode and port take effect on this PUT; 204 is the only accepted answer.
        var response = await ui.PutAsJsonAsync($"{Ui}/settings/external-api", new { mode, port, apiKey = Key });
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        // The client targets the loopback port just configured, which is the only place the
        // standalone API listens.
        var api = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        api.DefaultRequestHeaders.Add("X-Api-Key", Key);
        return api;
    }

    /// <summary>
    /// Reads the body as text before asserting, so a wrong status shows the server's answer in the
    /// failure message. An empty body returns a default JsonElement instead of failing to parse.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string path, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await client.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// A null id is still sent as a property, which is the case the first control call checks.
    /// </summary>
    private static async Task<JsonElement> Control(HttpClient api, string action, string? id = null) =>
        await Post(api, "/api/control", new { action, id });

    /// <summary>The external leveler sends A and C line levels only: a leveler may send no Z level at all.</summary>
    private static async Task<JsonElement> Level(HttpClient api) => await Post(api, "/api/leveler",
        new { lineLevels = new[] { new { levelA = 80, levelC = 82, levelZ = (int?)null } }, externalLevelerType = "test", externalLevelerVersion = "1" });

    [Fact]
    public async Task Settings_restart_the_external_api_on_the_new_port_and_off_stops_it()
    {
        await using var app = await Start();
        var ui = app.UiClient();
        try
        {
            // FreePort hands out an unused port, so tests do not collide on a fixed one.
            var first = TestWebHost.FreePort();
            var api = await ExternalApi(ui, "readControl", first);
            Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/api/state")).StatusCode);
            // The standalone server also serves its swagger document.
            Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/swagger/current/swagger.json")).StatusCode);
            var settings = await ui.GetFromJsonAsync<JsonElement>($"{Ui}/settings/external-api");
            Assert.Equal(("readControl", first, Key), (settings.GetProperty("mode").GetString(), settings.GetProperty("port").GetInt32(),
                settings.GetProperty("apiKey").GetString()));

            // Moving to a second port must close the first: calls to the old port then fail to
            // connect and throw instead of returning a status.
            var second = await ExternalApi(ui, "readControl", TestWebHost.FreePort());
            Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("/api/state")).StatusCode);
            await Assert.ThrowsAsync<HttpRequestException>(() => api.GetAsync("/api/state"));

            // Off keeps the port but stops the server, so the second client also fails to connect.
            await ExternalApi(ui, "off", second.BaseAddress!.Port);
            await Assert.ThrowsAsync<HttpRequestException>(() => second.GetAsync("/api/state"));
        }
        finally
        {
            // Off is sent with port 8084, just as a port value, so a failing test does not leave a
            // server running.
            await ExternalApi(ui, "off", 8084);
        }
    }

    [Fact]
    public async Task Control_records_with_the_sensor_and_the_external_leveler_loop_reduces_bypasses_and_stops()
    {
        await using var app = await Start(sensor: true);
        var ui = app.UiClient();
        // A 00:00 day boundary keeps all of today's data on one measurement day.
        var id = (await Post(ui, $"{Ui}/measurements", new { name = "External", dayBoundary = "00:00" }, HttpStatusCode.Created)).GetProperty("id").GetString()!;
        // An external leveler is the SenseApi link (the L1 link would answer usb_override); the sensor plays 62 dB(A).
        Assert.Equal(HttpStatusCode.NoContent, (await ui.PutAsJsonAsync($"{Ui}/measurements/{id}/leveler",
            new { connection = new { type = "senseApi" }, settings = new { limitValueDbA = 52, mode = "plainPidLeveler" } })).StatusCode);
        // readControl allows both reading and the control actions used below.
        var api = await ExternalApi(ui, "readControl", TestWebHost.FreePort());
        try
        {
            Assert.Equal("An id is required for this action", (await Control(api, "activate")).GetProperty("errorMessage").GetString());
            Assert.Equal("Unknown action", (await Control(api, "jump")).GetProperty("errorMessage").GetString());
            // Activating with an id succeeds, but the leveler still reports state 1 until
            // recording starts.
            Assert.True((await Control(api, "activate", id)).GetProperty("success").GetBoolean());
            Assert.Equal(1, (await Level(api)).GetProperty("state").GetInt32()); // measurement_stopped
            // The action is sent with spaces and a capital letter; the test expects it to be
            // accepted like "start".
            Assert.True((await Control(api, " Start ")).GetProperty("success").GetBoolean());

            JsonElement live = default, level = default;
            // Polls every 300 ms for up to 20 s, posting a leveler level on each pass. The ||
            // short-circuits, so the default level is never read before the first pass. The loop
            // ends when a live value object exists and the leveler reports state 20.
            for (var end = DateTime.UtcNow.AddSeconds(20); live.ValueKind != JsonValueKind.Object || level.GetProperty("state").GetInt32() != 20; await Task.Delay(300))
            {
                Assert.True(DateTime.UtcNow < end, $"no reduction: {level}");
                live = (await api.GetFromJsonAsync<JsonElement>("/api/live")).GetProperty("lastLiveValue");
                level = await Level(api);
            }
            Assert.InRange(live.GetProperty("leq1sA").GetDecimal(), 60m, 64m);
            // A negative gain reduction means the loop is pulling the level down toward the 52
            // dB(A) limit.
            Assert.True(level.GetProperty("gainReduction").GetDecimal() < 0);
            var state = await api.GetFromJsonAsync<JsonElement>("/api/state");
            Assert.Equal(("Measuring", id), (state.GetProperty("slmState").GetString(), state.GetProperty("currentMeasurement").GetProperty("id").GetString()));

            // Bypass moves the leveler to state 99, and disabling bypass must succeed before the
            // stop.
            Assert.True((await Control(api, "leveler-bypass")).GetProperty("success").GetBoolean());
            Assert.Equal(99, (await Level(api)).GetProperty("state").GetInt32());
            Assert.True((await Control(api, "leveler-disable-bypass")).GetProperty("success").GetBoolean());
            Assert.True((await Control(api, "stop")).GetProperty("success").GetBoolean());
            Assert.Equal("Stopped", (await api.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("slmState").GetString());
        }
        finally
        {
            // Cleanup order: release bypass, stop recording, deactivate through the UI, then
            // switch the API off. This leaves the shared sensor free for later tests.
            await Control(api, "leveler-disable-bypass");
            await Control(api, "stop");
            await ui.PostAsync($"{Ui}/meter/deactivate", null);
            await ExternalApi(ui, "off", 8084);
        }
    }

    [Fact]
    public async Task Leveler_settings_are_saved_validated_and_refused_for_unknown_or_completed_and_in_leveler_only_mode()
    {
        await using var app = await Start();
        var ui = app.UiClient();
        var id = (await Post(ui, $"{Ui}/measurements", new { name = "External settings", dayBoundary = "00:00" }, HttpStatusCode.Created)).GetProperty("id").GetString()!;
        var api = await ExternalApi(ui, "readControl", TestWebHost.FreePort());
        try
        {
            // Mode is sent as a number here; the reply echoes the saved settings.
            var saved = await Post(api, "/api/leveler/settings", new { measurementId = id, mode = 10, limitValueDbA = 55 });
            Assert.Equal(55m, saved.GetProperty("settings").GetProperty("limitValueDbA").GetDecimal());
            // The saved limit must also show up in the measurement listing of the external API.
            var listed = (await api.GetFromJsonAsync<JsonElement>("/api/measurements")).EnumerateArray().Single(m => m.GetProperty("id").GetString() == id);
            Assert.Equal(55m, listed.GetProperty("levelerSettings").GetProperty("limitValueDbA").GetDecimal());
            // 39 dB(A) is below the 40 dB lower bound that LevelerSettingsRules enforces, so the
            // reply is 400 with the error keyed by the field.
            var invalid = await Post(api, "/api/leveler/settings", new { measurementId = id, mode = 10, limitValueDbA = 39 }, HttpStatusCode.BadRequest);
            Assert.True(invalid.GetProperty("errors").TryGetProperty("limitValueDbA", out _));
            // An unknown measurement id yields 404.
            await Post(api, "/api/leveler/settings", new { measurementId = Guid.NewGuid(), mode = 10, limitValueDbA = 55 }, HttpStatusCode.NotFound);

            // ExternalLevelerOnly: reading and the leveler loop stay open; control and settings are refused.
            await ExternalApi(ui, "externalLevelerOnly", api.BaseAddress!.Port);
            foreach (var path in new[] { "/api/state", "/api/live", "/api/measurements" })
                Assert.Equal(HttpStatusCode.OK, (await api.GetAsync(path)).StatusCode);
            // The Level helper asserts a 200 answer, so this confirms the leveler loop stays open.
            await Level(api);
            await Post(api, "/api/leveler/settings", new { measurementId = id, mode = 10, limitValueDbA = 60 }, HttpStatusCode.Forbidden);

            // Control is restored before completing the measurement, so the 409 below comes from
            // the completed state and not from the mode.
            await ExternalApi(ui, "readControl", api.BaseAddress!.Port);
            Assert.Equal(HttpStatusCode.NoContent, (await ui.PostAsync($"{Ui}/measurements/{id}/complete", null)).StatusCode);
            await Post(api, "/api/leveler/settings", new { measurementId = id, mode = 10, limitValueDbA = 60 }, HttpStatusCode.Conflict);
        }
        finally
        {
            await ExternalApi(ui, "off", 8084);
        }
    }

    [Fact]
    public async Task Off_mode_refuses_every_route_of_an_api_mapped_into_the_host()
    {
        // Initialize(a) maps the API into the test host, so calls go through the in-memory test
        // client instead of a port.
        await using var app = await TestWebHost.StartAsync(a => a.Services.GetRequiredService<ITorvaViaAPI>().Initialize(a));
        // Off is set through the UI; the port value does not matter here because no standalone
        // server is started.
        await ExternalApi(app.UiClient(), "off", 8084);
        var api = app.GetTestClient();
        api.DefaultRequestHeaders.Add("X-Api-Key", Key);
        // Off refuses even valid keyed requests with 403, for reading, the leveler loop and
        // settings alike.
        foreach (var path in new[] { "/api/live", "/api/measurements" })
            Assert.Equal(HttpStatusCode.Forbidden, (await api.GetAsync(path)).StatusCode);
        await Post(api, "/api/leveler", new { lineLevels = Array.Empty<object>() }, HttpStatusCode.Forbidden);
        await Post(api, "/api/leveler/settings", new { measurementId = Guid.NewGuid(), mode = 10 }, HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Open_url_starts_the_os_opener_for_http_only()
    {
        // The test puts a stubs/Cloud folder, resolved five levels above the test binaries, at the
        // front of PATH. It expects a stub opener there that writes each "open <url>" call into
        // the file named by XDG_OPEN_LOG.
        var log = Path.GetTempFileName();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Cloud")) + ":" + path);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        try
        {
            await using var app = await TestWebHost.StartAsync();
            var ui = app.UiClient();
            // A file URL is refused with 400 before any process is started.
            await Post(ui, $"{Ui}/system/open-url", new { url = "file:///etc/passwd" }, HttpStatusCode.BadRequest);
            await Post(ui, $"{Ui}/system/open-url", new { url = "http://127.0.0.1:9/help?x=1" }, HttpStatusCode.NoContent);
            // The opener is started without the route waiting for it, so the log is polled every
            // 100 ms for up to 10 s.
            for (var end = DateTime.UtcNow.AddSeconds(10); !File.ReadAllText(log).Contains("open http://127.0.0.1:9/help?x=1"); await Task.Delay(100))
                Assert.True(DateTime.UtcNow < end, "xdg-open was not started");
            // The refused URL never reached the opener.
            Assert.DoesNotContain("passwd", File.ReadAllText(log));
        }
        finally
        {
            // Restores PATH and the log variable, because both are process-wide.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
            File.Delete(log);
        }
    }

    [Fact]
    public async Task Spa_is_served_with_its_fallback_the_old_app_links_redirect_and_unknown_api_paths_stay_404()
    {
        // A temporary SPA root holding only index.html, passed to the host through the Spa:Root
        // setting.
        var root = Directory.CreateTempSubdirectory("spa").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "index.html"), "<html>spa index</html>");
        try
        {
            await using var app = await TestWebHost.StartAsync(a => { a.Configuration["Spa:Root"] = root; return Task.CompletedTask; });
            var client = app.GetTestClient();
            Assert.Equal("<html>spa index</html>", await client.GetStringAsync("/"));
            // An unknown client-side path falls back to index.html.
            Assert.Equal("<html>spa index</html>", await client.GetStringAsync("/live/screen/1"));
            // A path under /app/ redirects to the same path without that prefix and keeps the
            // query.
            var redirect = await client.GetAsync("/app/live?x=1");
            Assert.Equal((HttpStatusCode.Redirect, "/live?x=1"), (redirect.StatusCode, redirect.Headers.Location?.OriginalString));
            // Unknown paths under /api stay 404 and do not fall back to the SPA index.
            var unknown = await client.GetAsync("/api/unknown");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.DoesNotContain("spa index", await unknown.Content.ReadAsStringAsync());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
