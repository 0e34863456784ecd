/*
 * Drives measurements end to end through the UI API of a fresh web host per test. Tests go through
 * creating, editing, listing, completing, reopening and deleting measurements, moving intervals
 * between days when the day boundary changes, and reading the event timeline. Intervals are
 * written directly into IMeasurementStore by Store, so day maxima and warning states can be
 * checked against known levels. One test instead records from the shared sensor and checks the
 * dashboard, the per-day detail and its signature verification. Each test deletes the measurements
 * it creates.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using DrabeLix.SensorInterface;
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.Measurement;
using Interval = TorvaVia.Core.Models.Interval;

using static TorvaVia.Tests.TestWebHost;

namespace TorvaVia.Tests;

/// <summary>The measurement jobs through the UI API of the host as the desktop host builds it.</summary>
[Collection(TestWebHost.Collection)]
public class MeasurementJobTests
{
    private const string Ui = "/api/ui/v1";
    private static readonly HttpMethod Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
    /// <summary>
    /// A Leq_A_1 profile with a warning at 70 and a limit at 75 dB(A), so levels above 75 read as
    /// "limit" and levels up to 70 as "ok".
    /// </summary>
    private static readonly object Leq1Limit75 = new { values = new[] { new { valueSpec = "Leq_A_1", upperLimit = 75, upperWarning = 70 } } };

    /// <summary>
    /// Expects 200 and returns the parsed JSON body.
    /// </summary>
    private static Task<JsonElement> Get(HttpClient ui, string path) => Send(ui, HttpMethod.Get, path, null, HttpStatusCode.OK);

    /// <summary>
    /// Reads the machine-readable error code from a problem response body.
    /// </summary>
    private static string Code(JsonElement problem) => problem.GetProperty("code").GetString()!;

    /// <summary>
    /// Creation must answer 201 Created; only the new id is kept.
    /// </summary>
    private static async Task<string> Create(HttpClient ui, object request) =>
        (await Send(ui, Post, "/measurements", request, HttpStatusCode.Created)).GetProperty("id").GetString()!;

    /// <summary>Stores one-minute intervals as the recording worker does, in a recording that starts a minute before the first.</summary>
    private static async Task Store(WebApplication app, string id, DateTimeOffset first, params decimal[] levelsA)
    {
        var store = app.Services.GetRequiredService<IMeasurementStore>();
        var measurement = await store.GetMeasurement(Guid.Parse(id));
        // The recording starts one minute before the first interval stamp, so the first one-minute
        // interval lies inside it.
        await store.StartNewRecording(measurement.Id, first.AddMinutes(-1), new SensorMetadata(null, null, null,
            new SysInfo("S1", "R3", 1, new DateOnly(2024, 5, 14), "2.3.1", ProtocolVersions.ProtocolV1, "UID"), null));
        // Each level becomes one 60-second interval stamped i minutes after first; the other
        // figures are fixed and identical for every interval.
        for (var i = 0; i < levelsA.Length; i++)
            await store.StoreMeasurementData(measurement.Id, measurement.DayBoundary, new Interval(first.AddMinutes(i), 60,
                StateFlags.Ok, levelsA[i], 70, 80, levelsA[i], 75, 85, new decimal[31], new decimal[31], 1, 1, []));
    }

    /// <summary>
    /// The day's maximum for Leq_A_1; valueSpec is nested one level deeper inside each maxValues
    /// entry.
    /// </summary>
    private static JsonElement Leq1Max(JsonElement day) => day.GetProperty("maxValues").EnumerateArray()
        .Single(v => v.GetProperty("valueSpec").GetProperty("valueSpec").GetString() == "Leq_A_1");

    [Fact]
    public async Task Measurement_is_created_from_a_template_edited_listed_and_deleted()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        // Picks the first template whose first value has a numeric upper limit.
        var template = (await Get(ui, "/value-profile-templates")).EnumerateArray()
            .First(t => t.GetProperty("valueProfile").GetProperty("values")[0].GetProperty("upperLimit").ValueKind == JsonValueKind.Number);

        // A blank name is rejected with a validation error on name before anything is stored.
        var refused = await Send(ui, Post, "/measurements", new { name = " ", dayBoundary = "00:00" }, HttpStatusCode.BadRequest);
        Assert.Equal("Required.", refused.GetProperty("errors").GetProperty("name")[0].GetString());
        var id = await Create(ui, new { name = "Hall", dayBoundary = "04:00",
            selectedValueProfileTemplate = template.GetProperty("id").GetString(), valueProfile = template.GetProperty("valueProfile") });
        var created = await Get(ui, $"/measurements/{id}");
        Assert.Equal(template.GetProperty("id").GetString(), created.GetProperty("selectedValueProfileTemplate").GetString());
        Assert.Equal(template.GetProperty("valueProfile").ToString(), created.GetProperty("valueProfile").ToString());

        // A full edit resets offsets to zero; the offsets route then sets +1.5 dB(A) on its own.
        await Send(ui, Put, $"/measurements/{id}", new { name = "Hall 2", dayBoundary = "00:00", offsets = new { dbA = 0, dbC = 0, dbZ = 0 } });
        await Send(ui, Put, $"/measurements/{id}/offsets", new { dbA = 1.5, dbC = 0, dbZ = 0 });
        // Recorded minutes of 60, 80 and 65 dB(A); the recording takes the offset of +1.5 dB(A).
        var t0 = new DateTimeOffset(2025, 7, 1, 12, 0, 0, TimeSpan.Zero);
        await Store(app, id, t0, 60, 80, 65);
        // Setting a value profile directly clears the selected template, as asserted below.
        await Send(ui, Put, $"/measurements/{id}/value-profile", new { valueProfile = Leq1Limit75 });
        await Send(ui, Post, $"/measurements/{id}/events/comment", new { text = " doors open " });

        var detail = await Get(ui, $"/measurements/{id}");
        Assert.Equal(("Hall 2", "00:00", 1.5m), (detail.GetProperty("name").GetString(), detail.GetProperty("dayBoundary").GetString(),
            detail.GetProperty("offsets").GetProperty("dbA").GetDecimal()));
        Assert.Equal(JsonValueKind.Null, detail.GetProperty("selectedValueProfileTemplate").ValueKind);
        var day = Assert.Single((await Get(ui, $"/measurements/{id}/days")).EnumerateArray());
        // With the offset, the minutes read 61.5, 81.5 and 66.5 dB(A); the 81.5 maximum is over
        // the 75 limit, hence "limit".
        Assert.Equal(("2025-07-01", 81.5m, "limit"), (day.GetProperty("day").GetString(), Leq1Max(day).GetProperty("value").GetDecimal(),
            Leq1Max(day).GetProperty("warningState").GetString()));

        // The loud minute excluded: it is left out of the day's maximum.
        await Send(ui, Put, $"/measurements/{id}/excluded-ranges",
            new { ranges = new[] { new { from = t0.AddSeconds(30), to = t0.AddSeconds(90), comment = "sound check" } } });
        // The excluded range keeps its comment.
        Assert.Equal("sound check", (await Get(ui, $"/measurements/{id}")).GetProperty("excludedRanges")[0].GetProperty("comment").GetString());
        var list = (await Get(ui, "/measurements")).EnumerateArray().Single(m => m.GetProperty("id").GetString() == id);
        // Only the interval stamped t0+60 s lies in the range, so the maximum falls to 66.5 (65 +
        // 1.5), at or below the 70 warning, hence "ok"; the list carries the same per-day maxima
        // as the day view.
        Assert.Equal(("Hall 2", 66.5m, "ok"), (list.GetProperty("name").GetString(), Leq1Max(list.GetProperty("days")[0]).GetProperty("value").GetDecimal(),
            Leq1Max(list.GetProperty("days")[0]).GetProperty("warningState").GetString()));

        await Send(ui, Delete, $"/measurements/{id}");
        // After deletion the measurement is unknown and answers 404 with its own code.
        Assert.Equal("measurement-not-found", Code(await Send(ui, HttpMethod.Get, $"/measurements/{id}", null, HttpStatusCode.NotFound)));
    }

    [Fact]
    public async Task Changing_the_day_boundary_moves_the_intervals_to_their_new_day_without_copies()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        var id = await Create(ui, new { name = "Late night", dayBoundary = "00:00", valueProfile = Leq1Limit75 });
        // Two recordings one day apart, each at 03:00 local clock time, so the boundaries below
        // fall on either side of that hour.
        await Store(app, id, new DateTimeOffset(new DateTime(2025, 7, 2, 3, 0, 0, DateTimeKind.Local)), 60);
        await Store(app, id, new DateTimeOffset(new DateTime(2025, 7, 3, 3, 0, 0, DateTimeKind.Local)), 61);
        var edit = (string boundary) => Send(ui, Put, $"/measurements/{id}", new { name = "Late night", dayBoundary = boundary, offsets = new { dbA = 0, dbC = 0, dbZ = 0 } });
        var days = async () => (await Get(ui, $"/measurements/{id}/days")).EnumerateArray().Select(d => d.GetProperty("day").GetString()).ToList();

        // Under a 05:30 boundary, 03:00 belongs to the previous day: 07-02 becomes 07-01 and 07-03
        // becomes 07-02; days are listed newest first.
        await edit("05:30");
        Assert.Equal(["2025-07-02", "2025-07-01"], await days());
        await edit("00:00");
        // 07-02 takes 07-01's interval while its own moves on to 07-03.
        Assert.Equal(["2025-07-03", "2025-07-02"], await days());
        // Exactly one interval on 07-02 shows the move left no copy behind.
        Assert.Single((await Get(ui, $"/measurements/{id}/days/2025-07-02")).GetProperty("intervals").EnumerateArray());
        await Send(ui, Delete, $"/measurements/{id}");
    }

    [Fact]
    public async Task Recording_with_the_sensor_feeds_the_dashboard_and_the_signed_day_detail()
    {
        var (discovery, _, _) = await SharedStandInSensor.Get();
        await using var app = await TestWebHost.StartAsync(services: s => s.AddSingleton(discovery));
        var ui = app.UiClient();
        // Polls every 100 ms for up to 20 s until the host reports the sensor connected.
        for (var end = DateTime.UtcNow.AddSeconds(20); !(await Get(ui, "/meter")).GetProperty("sensorConnected").GetBoolean(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "no sensor");
        // The stand-in sensor plays 62 dB(A): over this profile's limit.
        var id = await Create(ui, new { name = "Stage", dayBoundary = "00:00",
            valueProfile = new { values = new[] { new { valueSpec = "Leq_A_1", upperLimit = 60, upperWarning = 55 } } } });
        var screen = (await Get(ui, "/live-screens"))[0].GetProperty("id").GetString();
        // Before activation there is no current measurement, so binding a live screen answers 404
        // and starting the meter answers 409.
        Assert.Equal("no-current-measurement", Code(await Send(ui, Put, "/measurements/current/live-screen", new { liveScreenId = screen }, HttpStatusCode.NotFound)));
        Assert.Equal("no-active-measurement", Code(await Send(ui, Post, "/meter/start", null, HttpStatusCode.Conflict)));

        await Send(ui, Post, $"/measurements/{id}/activate");
        // A second activation of the same measurement conflicts.
        Assert.Equal("already-active", Code(await Send(ui, Post, $"/measurements/{id}/activate", null, HttpStatusCode.Conflict)));
        await Send(ui, Put, "/measurements/current/live-screen", new { liveScreenId = screen });
        var current = await Get(ui, "/measurements/current");
        Assert.Equal((id, screen), (current.GetProperty("id").GetString(), current.GetProperty("liveScreenId").GetString()));
        await Send(ui, Post, "/meter/start");
        JsonElement today;
        try
        {
            Assert.Equal("measuring", (await Get(ui, "/meter")).GetProperty("state").GetString());
            // While measuring, starting again, deactivating, completing and changing offsets are
            // all refused with their own codes.
            Assert.Equal("already-started", Code(await Send(ui, Post, "/meter/start", null, HttpStatusCode.Conflict)));
            Assert.Equal("not-stopped", Code(await Send(ui, Post, "/meter/deactivate", null, HttpStatusCode.Conflict)));
            Assert.Equal("not-stopped", Code(await Send(ui, Post, $"/measurements/{id}/complete", null, HttpStatusCode.Conflict)));
            Assert.Equal("measurement-running", Code(await Send(ui, Put, $"/measurements/{id}/offsets", new { dbA = 1, dbC = 0, dbZ = 0 }, HttpStatusCode.Conflict)));
            // The day's series appear with the first interval.
            for (var end = DateTime.UtcNow.AddSeconds(30); (today = await Get(ui, "/measurements/current/today")).GetProperty("series")
                     .EnumerateArray().Sum(s => s.GetProperty("points").GetArrayLength()) < 3; await Task.Delay(200))
                Assert.True(DateTime.UtcNow < end, "no intervals");
        }
        finally
        {
            // The meter is stopped even when an assertion fails, so the shared sensor does not
            // keep recording into later tests.
            await Send(ui, Post, "/meter/stop");
        }
        Assert.Equal("already-stopped", Code(await Send(ui, Post, "/meter/stop", null, HttpStatusCode.Conflict)));
        var series = today.GetProperty("series")[0];
        // The third point must lie near the sensor's 62 dB(A).
        Assert.InRange(series.GetProperty("points")[2].GetProperty("value").GetDecimal(), 60m, 64m);
        // 62 dB(A) is over this profile's 60 limit.
        Assert.Equal("limit", series.GetProperty("limitStates")[0].GetProperty("state").GetString());

        var dayPath = $"/measurements/{id}/days/{today.GetProperty("day").GetString()}";
        var day = await Get(ui, dayPath);
        // Stopping closed the day's single recording, so its "to" is now set.
        Assert.Equal(JsonValueKind.String, Assert.Single(day.GetProperty("recordings").EnumerateArray()).GetProperty("to").ValueKind);
        Assert.All(day.GetProperty("verification").EnumerateArray(), b => Assert.True(b.GetProperty("signatureOk").GetBoolean()));
        // Every interval must be counted in some verification block: the blocks' interval counts
        // add up to the day's interval count.
        Assert.Equal(day.GetProperty("intervals").GetArrayLength(), day.GetProperty("verification").EnumerateArray().Sum(b => b.GetProperty("intervalsInBlock").GetInt32()));
        var intervalTo = day.GetProperty("intervals")[1].GetProperty("intervalTo").GetString()!;
        // The interval end time contains colons, so it is escaped to fit in the path.
        var interval = await Get(ui, $"{dayPath}/intervals/{Uri.EscapeDataString(intervalTo)}");
        Assert.InRange(interval.GetProperty("leqA").GetDecimal(), 60m, 64m);
        Assert.Equal("interval-not-found", Code(await Send(ui, HttpMethod.Get, $"{dayPath}/intervals/2001-01-01T00%3A00%3A00Z", null, HttpStatusCode.NotFound)));

        await Send(ui, Post, "/meter/deactivate");
        // After deactivation there is no current measurement, so today's view answers 404.
        Assert.Equal("no-current-measurement", Code(await Send(ui, HttpMethod.Get, "/measurements/current/today", null, HttpStatusCode.NotFound)));
        await Send(ui, Delete, $"/measurements/{id}");
    }

    [Fact]
    public async Task Completed_measurement_is_not_editable_until_reopened()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        var id = await Create(ui, new { name = "Closed", dayBoundary = "00:00" });

        await Send(ui, Post, $"/measurements/{id}/complete");
        Assert.True((await Get(ui, $"/measurements/{id}")).GetProperty("isCompleted").GetBoolean());
        // Completing twice conflicts, as do editing, changing the profile and activating, all with
        // measurement-completed.
        Assert.Equal("measurement-completed", Code(await Send(ui, Post, $"/measurements/{id}/complete", null, HttpStatusCode.Conflict)));
        var edit = new { name = "Open again", dayBoundary = "00:00", offsets = new { dbA = 0, dbC = 0, dbZ = 0 } };
        Assert.Equal("measurement-completed", Code(await Send(ui, Put, $"/measurements/{id}", edit, HttpStatusCode.Conflict)));
        Assert.Equal("measurement-completed", Code(await Send(ui, Put, $"/measurements/{id}/value-profile", new { valueProfile = Leq1Limit75 }, HttpStatusCode.Conflict)));
        Assert.Equal("measurement-completed", Code(await Send(ui, Post, $"/measurements/{id}/activate", null, HttpStatusCode.Conflict)));
        // A comment stamped 30 s in the future fails validation with a timestamp error; this
        // returns 400 even though the measurement is completed.
        var late = await Send(ui, Post, $"/measurements/{id}/events/comment", new { text = "late", timestamp = DateTimeOffset.Now.AddSeconds(30) }, HttpStatusCode.BadRequest);
        Assert.True(late.GetProperty("errors").TryGetProperty("timestamp", out _));

        await Send(ui, Post, $"/measurements/{id}/reopen");
        // A second reopen conflicts because the measurement is already open; the edit that was
        // refused before now succeeds.
        Assert.Equal("not-completed", Code(await Send(ui, Post, $"/measurements/{id}/reopen", null, HttpStatusCode.Conflict)));
        await Send(ui, Put, $"/measurements/{id}", edit);
        Assert.False((await Get(ui, $"/measurements/{id}")).GetProperty("isCompleted").GetBoolean());
        await Send(ui, Delete, $"/measurements/{id}");
    }

    [Fact]
    public async Task Events_timeline_lists_the_changes_in_time_order_and_by_day()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();
        var id = await Create(ui, new { name = "Timeline", dayBoundary = "06:00" });
        // The comment is stamped 2025-07-02 05:00 local, before the measurement's creation time,
        // so it sorts first in the timeline.
        await Send(ui, Post, $"/measurements/{id}/events/comment", new { text = " line check ", timestamp = new DateTimeOffset(new DateTime(2025, 7, 2, 5, 0, 0, DateTimeKind.Local)) });
        await Send(ui, Put, $"/measurements/{id}/offsets", new { dbA = 2, dbC = 0, dbZ = 0 });
        await Send(ui, Post, $"/measurements/{id}/complete");

        var events = (await Get(ui, $"/measurements/{id}/events")).EnumerateArray().ToList();
        // Events come back in time order: the back-dated comment, then creation, the offset change
        // and closing.
        Assert.Equal(["userEvent", "measurementCreated", "offsetsChanged", "measurementClosed"], events.Select(e => e.GetProperty("type").GetString()));
        // The comment text is trimmed of its surrounding spaces.
        Assert.Equal("line check", events[0].GetProperty("text").GetString());
        Assert.Equal(2m, events[2].GetProperty("newOffsets").GetProperty("dbA").GetDecimal());
        // With the 06:00 boundary, 05:00 on July 2nd belongs to July 1st.
        Assert.Equal(["userEvent"], (await Get(ui, $"/measurements/{id}/events?day=2025-07-01")).EnumerateArray().Select(e => e.GetProperty("type").GetString()));
        await Send(ui, Delete, $"/measurements/{id}");
    }
}
