// Measurement management: the list with its day summaries, the per-day bundle, events and uplink
// status, the exports, and the commands that drive the meter.

using PelroLix;
using PelroLix.Reports;
using TorvaVia.Core;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using TorvaVia.Core.Telemetry;
using TorvaVia.Core.Uplink;

namespace TorvaVia.WebApi;

/// <summary>
/// Registers the HTTP endpoints for listing, inspecting, exporting and changing measurements, and
/// for driving the meter and the leveler. Most measurement routes first resolve the id through
/// GetMeasurementOrNull, so an unknown id becomes a 404 problem before the analysis, event store or
/// exporters are touched. All responses go through shared helpers. Json applies UiApiJson.Options,
/// Problem adds a machine-readable code, and Result maps a CommandResult to 204, 404 or 409. File
/// downloads move their streams back to the start before handing them to Results.File.
/// </summary>
internal static class UiApiMeasurementEndpoints
{
    public static void MapMeasurementEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/measurements", async (IMeasurementAnalysis analysis, ITelemetry telemetry) =>
        {
            var items = await analysis.GetMeasurementsWithOverviews();
            // Telemetry receives the total number of measurements, counted before mapping.
            telemetry.TrackMeasurementCount(items.Count);
            // DaySummaries may be null and then stays null in the DTO. The recorded-day span is
            // computed only for completed measurements and is null for open ones.
            return Json(items.Select(i => new MeasurementListItemDto(
                i.Measurement.Id, i.Measurement.Name, i.Measurement.IsCompleted, i.Measurement.CompletionDate,
                i.Measurement.EnableCloudUplink,
                i.DaySummaries?.Select(d => UiApiMeasurementMapping.ToDto(d)).ToList(),
                i.Measurement.IsCompleted ? RecordedDays(i.Measurement) : null)).ToList());
        });

        api.MapGet("/measurements/{id:guid}", async (Guid id, IMeasurementStore store) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            return measurement is null ? NotFound() : Json(UiApiMeasurementMapping.ToDto(measurement));
        });

        api.MapGet("/measurements/{id:guid}/days", async (Guid id, IMeasurementStore store, IMeasurementAnalysis analysis) =>
        {
            if (await store.GetMeasurementOrNull(id) is null)
                return NotFound();
            var days = await analysis.GetMeasurementDays(id);
            // Days with no maximum values are left out, and the rest are returned newest first.
            return Json(days.Where(d => d.MaxValues.Count > 0).OrderByDescending(d => d.Day).Select(d => UiApiMeasurementMapping.ToDto(d)).ToList());
        });

        api.MapGet("/measurements/{id:guid}/days/{day}", async (Guid id, DateOnly day, IMeasurementStore store,
                IMeasurementAnalysis analysis) =>
        {
            if (await store.GetMeasurementOrNull(id) is null)
                return NotFound();
            var bundle = await analysis.GetMeasurementDayBundle(id, day);
            return Json(UiApiMeasurementMapping.ToDto(bundle, day));
        });

        api.MapGet("/measurements/{id:guid}/days/{day}/intervals/{intervalTo}", async (Guid id, DateOnly day,
                DateTimeOffset intervalTo, IMeasurementStore store, IMeasurementAnalysis analysis) =>
        {
            if (await store.GetMeasurementOrNull(id) is null)
                return NotFound();
            var bundle = await analysis.GetMeasurementDayBundle(id, day);
            // The route value is matched against stored interval ends with a tolerance of under
            // one millisecond, so sub-millisecond differences still find the interval. The first
            // match wins.
            var interval = bundle.SensorIntervals.FirstOrDefault(i =>
                Math.Abs((i.IntervalTo - intervalTo).TotalMilliseconds) < 1);
            // A missing interval gets its own problem code, which keeps it apart from an unknown
            // measurement.
            return interval is null ? Problem(404, "interval-not-found", "No interval at that time.") : Json(UiApiMeasurementMapping.ToDto(interval));
        });

        api.MapGet("/measurements/{id:guid}/events", async (Guid id, DateOnly? day, IMeasurementStore store,
                IEventStore events) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            if (measurement is null)
                return NotFound();
            // With a day, events are limited using the measurement's DayBoundary, the same
            // boundary RecordedDays uses. Without a day, every event of the measurement is
            // returned.
            var data = day.HasValue
                ? await events.GetEvents(id, day.Value, measurement.DayBoundary)
                : await events.GetEvents(id);
            // Events are sorted by timestamp ascending, whatever order the store returns them in.
            return Json(data.OrderBy(e => e.Timestamp).Select(e => UiApiMeasurementMapping.ToDto(e)).ToList());
        });

        // There is no existence check here, because the uplink status is global and the id is only
        // passed to the mapping.
        api.MapGet("/measurements/{id:guid}/uplink", (Guid id, IUplink uplink) =>
            Json(UiApiMeasurementMapping.ToDto(uplink.Status, id)));

        api.MapPost("/measurements/{id:guid}/activate", async (Guid id, IMeterCommands commands) =>
            Result(await commands.Activate(id)));

        api.MapPost("/measurements/{id:guid}/complete", async (Guid id, IMeasurementStore store, ISoundLevelMeter slm,
                IMeasurementCommands commands) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            if (measurement is null)
                return NotFound();
            // The checks run in a fixed order: unknown id gives 404, an already closed measurement
            // gives 409, and only then is the meter state looked at.
            if (measurement.IsCompleted)
                return Problem(409, "measurement-completed", "The measurement is closed.");
            // The meter blocks completion only when it is working on this same measurement and is
            // measuring or interrupted. Any other meter state lets completion go ahead.
            if (slm.CurrentMeasurement?.Id == id && Running(slm) is { } blocked)
                return blocked;
            await commands.Complete(id);
            return Results.NoContent();
        });

        api.MapPost("/measurements/{id:guid}/reopen", async (Guid id, IMeasurementStore store, IMeasurementCommands commands) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            if (measurement is null)
                return NotFound();
            // Reopening is the reverse of completing, so a measurement that is still open is
            // refused with 409.
            if (!measurement.IsCompleted)
                return Problem(409, "not-completed", "The measurement is not closed.");
            await commands.Reopen(id);
            return Results.NoContent();
        });

        api.MapPost("/meter/deactivate", async (IMeterCommands commands) => Result(await commands.Deactivate()));
        api.MapPost("/meter/start", async (IMeterCommands commands) => Result(await commands.Start()));
        api.MapPost("/meter/stop", async (IMeterCommands commands) => Result(await commands.Stop()));
        api.MapPut("/leveler/bypass", async (BypassRequest request, ILeveler leveler) =>
        {
            await leveler.SetBypass(request.Bypass);
            return Results.NoContent();
        });

        // Returns 204 with no body when no sensor is active, not a 404.
        api.MapGet("/sensor", (ISoundLevelMeter slm) => slm.ActiveSensor is { } sensor ? Json(UiApiMeasurementMapping.ToDto(sensor)) : Results.NoContent());
        // As with the sensor, a missing active leveler device yields 204.
        api.MapGet("/leveler-device", (ILevelerDeviceManager devices) =>
            devices.ActiveLevelerInfo is { } device ? Json(UiApiMeasurementMapping.ToDto(device)) : Results.NoContent());

        api.MapGet("/measurements/{id:guid}/export.csv", async (Guid id, DateOnly? day, IMeasurementStore store,
                ICsvExporter csv) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            if (measurement is null)
                return NotFound();
            var stream = day.HasValue
                ? await csv.ExportMeasurement(id, day.Value)
                : await csv.ExportMeasurement(id);
            // The file name is the measurement name, plus the day in year-month-day form when a
            // day was requested.
            var name = day.HasValue ? $"{measurement.Name} {day:yyyy-MM-dd}.csv" : measurement.Name + ".csv";
            // The exporter's stream may be positioned at its end, so it is rewound before
            // streaming.
            return Results.File(Rewound(stream), "text/csv", name);
        });

        api.MapGet("/measurements/{id:guid}/export", async (Guid id, IMeasurementStore store) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            if (measurement is null)
                return NotFound();
            var stream = await store.ExportMeasurement(id);
            // The full export uses a generic binary content type and the .torvavia extension.
            return Results.File(Rewound(stream), "application/octet-stream", measurement.Name + ".torvavia");
        });

        api.MapGet("/measurements/{id:guid}/days/{day}/report.pdf", async (Guid id, DateOnly day, IMeasurementStore store,
                IMeasurementAnalysis analysis, IEventStore events, Microsoft.Extensions.Localization.IStringLocalizer loc) =>
        {
            var measurement = await store.GetMeasurementOrNull(id);
            if (measurement is null)
                return NotFound();
            var bundle = await analysis.GetMeasurementDayBundle(id, day);
            // The report gets the day's value series, the sensor intervals cast to ICoreInterval,
            // and the events for the same day. Those events are cut with the measurement's
            // DayBoundary.
            var data = new MeasurementDayReportData(measurement, day, null, bundle.ValueSeries,
                bundle.SensorIntervals.Cast<ICoreInterval>().ToList(),
                await events.GetEvents(id, day, measurement.DayBoundary));
            var report = new MeasurementDayReport(loc, ReportLogos.TorvaVia, ReportFooters.CompanyFooter, data, false);
            var stream = new MemoryStream();
            report.WriteReportToStream(stream);
            // The report is written into the MemoryStream from the start, which leaves the
            // position at the end. Seeking back lets the response body read the whole PDF.
            stream.Seek(0, SeekOrigin.Begin);
            // The file name's middle part comes from the localizer, so it follows the request
            // culture.
            return Results.File(stream, "application/pdf", $"{measurement.Name}_{loc["DayReport"]}_{day:yyyy-MM-dd}.pdf");
        });
    }

    internal static async Task<MeasurementMeta?> GetMeasurementOrNull(this IMeasurementStore store, Guid id)
    {
        // Only InvalidOperationException from the store is treated as not found. Any other
        // exception propagates to the caller.
        try
        {
            return await store.GetMeasurement(id);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static Stream Rewound(Stream stream)
    {
        // A stream that cannot seek is returned unchanged, at whatever position it has.
        if (stream.CanSeek)
            stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    private static IResult Json(object value) => Results.Json(value, UiApiJson.Options);

    private static IResult Result(CommandResult result)
    {
        // A failed command whose ErrorCode is "measurement-not-found" reuses the shared 404. Every
        // other failure becomes a 409 carrying its code, and the code doubles as the detail when
        // there is no message.
        return result.Success ? Results.NoContent() : result.ErrorCode == "measurement-not-found"
            ? NotFound()
            : Problem(409, result.ErrorCode, result.ErrorMessage ?? result.ErrorCode);
    }

    /// <summary>
    /// A null result means the meter state does not block the operation.
    /// </summary>
    private static IResult? Running(ISoundLevelMeter slm) => slm.State switch
    {
        RecordingState.Measuring => Problem(409, "not-stopped", "Stop the measurement first."),
        RecordingState.Interrupted => Problem(409, "interrupted", "The measurement is interrupted."),
        _ => null
    };

    private static IResult NotFound() => Problem(404, "measurement-not-found", "Unknown measurement.");

    /// <summary>
    /// The code is stored under the "code" extension of the problem details, next to the status and
    /// the detail.
    /// </summary>
    private static IResult Problem(int status, string code, string detail) =>
        Results.Problem(detail, statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });

    internal static RecordedDaysDto? RecordedDays(MeasurementMeta measurement)
    {
        // A set is used so that days shared by overlapping recordings are counted only once.
        var days = new HashSet<DateOnly>();
        foreach (var recording in measurement.Recordings)
        {
            // Timestamps are turned into measurement dates with the measurement's DayBoundary, so
            // a recording past midnight can still belong to the previous date.
            var from = ObraTo.TimeHelper.GetMeasurementDate(recording.From, measurement.DayBoundary);
            // A recording without an end counts only its start day.
            var to = ObraTo.TimeHelper.GetMeasurementDate(recording.To ?? recording.From, measurement.DayBoundary);
            // Each recording adds every date from its first day through its last, inclusive. For
            // example, recordings spanning days D to D+2 and D+2 to D+3 give four distinct days.
            for (var day = from; day <= to; day = day.AddDays(1))
                days.Add(day);
        }
        // With no recordings the result is null. Otherwise the count is the number of distinct
        // days, which is smaller than the span from Min to Max when there are gaps.
        return days.Count == 0 ? null : new RecordedDaysDto(days.Count, days.Min(), days.Max());
    }
}
