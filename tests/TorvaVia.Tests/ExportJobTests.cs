/*
 * Runs the export paths of the UI API against a fresh web host per test. Each test first calls
 * Recorded, which creates a measurement over HTTP and then writes a recording and four minute
 * intervals straight into IMeasurementStore. The tests then read that data back as CSV, as a
 * .torvavia file that is peeked at and imported again, and as a day report PDF read through
 * pdftotext. The last test saves a body through the registered file exporter. Environment
 * variables are process-wide, so that test resets the one it sets.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DrabeLix.SensorInterface;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Photino.NET;
using TorvaVia.App.MacOS;
using TorvaVia.Core;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;
using Interval = TorvaVia.Core.Models.Interval;

namespace TorvaVia.Tests;

/// <summary>
/// CSV export, .torvavia export/peek/import, the day report PDF and saving a file, through the UI API of the
/// host as TorvaVia.App.MacOS builds it. Recorded data is stored through the program's store (a recording and minute intervals).
/// </summary>
[Collection(TestWebHost.Collection)]
public class ExportJobTests
{
    /// <summary>
    /// Base path of every UI API route used below.
    /// </summary>
    private const string Ui = "/api/ui/v1";
    private const string Serial = "S1-EXPORT7";
    /// <summary>
    /// Start of the recording, 22:00 UTC on 1 Aug, which is before the 06:00 day boundary the
    /// measurements use.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 8, 1, 22, 0, 0, TimeSpan.Zero);
    // Three intervals on 1 Aug and one after the 06:00 day boundary, on measurement day 2 Aug.
    private static readonly (DateTimeOffset To, decimal LeqA)[] Levels =
        [(T0.AddMinutes(1), 71), (T0.AddMinutes(2), 75), (T0.AddMinutes(3), 68), (T0.AddHours(9), 64)];

    /// <summary>
    /// Creates the measurement with a 06:00 day boundary and one Leq_A_1 value limited to 74, and
    /// takes its id from the JSON reply. It then starts a recording at T0 whose sensor metadata
    /// carries Serial, so the report can show that serial. Each stored interval carries the table
    /// level as its fourth argument, and the CSV value column is compared against that level.
    /// </summary>
    private static async Task<Guid> Recorded(WebApplication app, HttpClient client, string name)
    {
        var created = await client.PostAsJsonAsync($"{Ui}/measurements", new
        {
            name, dayBoundary = "06:00",
            valueProfile = new { values = new[] { new { valueSpec = "Leq_A_1", upperLimit = 74m } } },
        });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var store = app.Services.GetRequiredService<IMeasurementStore>();
        // The same 06:00 boundary as the measurement is passed again to StoreMeasurementData, so
        // each interval is filed under the same day the UI API uses.
        await store.StartNewRecording(id, T0, new SensorMetadata(null, null, null,
            new SysInfo(Serial, "R3", 1, new DateOnly(2024, 5, 14), "2.3.1", ProtocolVersions.ProtocolV1, "UID"), null));
        foreach (var (to, level) in Levels)
            await store.StoreMeasurementData(id, new TimeOnly(6, 0), new Interval(to, 60, StateFlags.Ok, level, level + 3,
                level + 5, level + 2, level + 4, level + 6, new decimal[31], new decimal[31], 1, 1, []));
        return id;
    }

    /// <summary>
    /// Drops empty lines and trims a trailing carriage return, so LF and CRLF output both parse,
    /// then splits each line into its semicolon-separated fields.
    /// </summary>
    private static List<string[]> Rows(string csv) => csv.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(l => l.TrimEnd('\r').Split(';')).ToList();

    /// <summary>
    /// Timestamps are parsed invariantly, while values are parsed in the current UI culture, which
    /// is how the test expects the export to format numbers.
    /// </summary>
    private static IEnumerable<(DateTimeOffset, decimal)> Values(IEnumerable<string[]> rows) =>
        rows.Select(r => (DateTimeOffset.Parse(r[0], CultureInfo.InvariantCulture), decimal.Parse(r[1], CultureInfo.CurrentUICulture)));

    [Fact]
    public async Task Csv_export_has_one_row_per_interval_for_the_measurement_and_for_one_day()
    {
        await using var app = await TestWebHost.StartAsync();
        var client = app.UiClient();
        var id = await Recorded(app, client, "Csv job");

        // Header row plus one row for each of the four intervals.
        var all = Rows(await client.GetStringAsync($"{Ui}/measurements/{id}/export.csv"));
        // One header for both days, then the Leq_A_1 value of every interval in time order.
        Assert.Equal(["Timestamp", "LEQ 1' dBA"], all[0]);
        // The parsed (time, value) pairs must equal Levels exactly, in the same order.
        Assert.Equal(Levels, Values(all.Skip(1)));

        // Only the 07:00 interval on 2 Aug lies after that day's 06:00 start, so the result is the
        // header plus one row.
        var day = Rows(await client.GetStringAsync($"{Ui}/measurements/{id}/export.csv?day=2025-08-02"));
        Assert.Equal(2, day.Count);
        Assert.Equal([Levels[3]], Values(day.Skip(1)));
        // An unknown measurement id yields 404 instead of an empty file.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Ui}/measurements/{Guid.NewGuid()}/export.csv")).StatusCode);
    }

    [Fact]
    public async Task Exported_file_peeks_and_imports_back_and_overwrites_only_when_asked()
    {
        await using var app = await TestWebHost.StartAsync();
        var client = app.UiClient();
        var id = await Recorded(app, client, "Round trip");
        // Downloads the .torvavia file once; every peek and import below reuses these bytes.
        var file = await client.GetByteArrayAsync($"{Ui}/measurements/{id}/export");
        // Sends raw bytes as the body, which is how the import routes take the file.
        Task<HttpResponseMessage> Post(string path, byte[] body) => client.PostAsync($"{Ui}{path}", new ByteArrayContent(body));

        // A peek reports the file's id and name, and whether that id already exists, without
        // importing anything.
        var peek = await (await Post("/measurements/import/peek", file)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((id, "Round trip", true), (peek.GetProperty("id").GetGuid(), peek.GetProperty("name").GetString(), peek.GetProperty("exists").GetBoolean()));
        // Three bytes that are not an export file are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/measurements/import/peek", [1, 2, 3])).StatusCode);

        // An existing measurement is replaced only with overwrite=true: the rename is undone.
        Assert.True((await client.PutAsJsonAsync($"{Ui}/measurements/{id}", new
            { name = "Renamed", dayBoundary = "06:00", offsets = new { dbA = 0, dbC = 0, dbZ = 0 } })).IsSuccessStatusCode);
        // The id still exists after the rename, so an import without overwrite is refused with 409
        // and leaves the rename in place.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/measurements/import", file)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("/measurements/import?overwrite=true", file)).StatusCode);
        // Reading the measurement back shows the name from the file again, so the overwrite
        // replaced the stored measurement.
        var back = await client.GetFromJsonAsync<JsonElement>($"{Ui}/measurements/{id}");
        Assert.Equal("Round trip", back.GetProperty("name").GetString());

        // Deleted, it imports again with its data.
        await client.DeleteAsync($"{Ui}/measurements/{id}");
        // After the delete, the same file reports that the measurement no longer exists.
        peek = await (await Post("/measurements/import/peek", file)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(peek.GetProperty("exists").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await Post("/measurements/import", file)).StatusCode);
        // Header plus four rows shows that the intervals came back with the measurement.
        Assert.Equal(Levels.Length + 1, Rows(await client.GetStringAsync($"{Ui}/measurements/{id}/export.csv")).Count);
    }

    [Fact]
    public async Task Day_report_is_a_pdf_with_the_measurement_sensor_and_comment()
    {
        await using var app = await TestWebHost.StartAsync();
        var client = app.UiClient();
        var id = await Recorded(app, client, "Report job");
        // A comment event at 22:02, which falls inside the reported day, so the report is expected
        // to include it.
        await client.PostAsJsonAsync($"{Ui}/measurements/{id}/events/comment", new { timestamp = T0.AddMinutes(2), text = "Encore" });

        // Measurement day 1 Aug holds the first three intervals; the one at 07:00 on 2 Aug is
        // outside it.
        var response = await client.GetAsync($"{Ui}/measurements/{id}/days/2025-08-01/report.pdf");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        // pdftotext reads from a file path, so the PDF goes to a temporary file that is deleted
        // once its text has been read.
        var path = Path.Combine(Path.GetTempPath(), $"report-{id:N}.pdf");
        await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
        var text = PdfText(path);
        File.Delete(path);
        Assert.Contains("Report job", text);
        Assert.Contains(Serial, text);
        Assert.Contains("Encore", text);
        // The offsets range starts with the first interval (22:00-22:01), not at its end.
        Assert.Contains("22:00 - 22:03", text);
    }

    [Fact]
    public async Task Save_file_writes_the_body_where_the_window_dialog_answers_and_nothing_when_cancelled()
    {
        // The exporter and window the macOS host registers (Program.Run), the window being the Linux stand-in.
        await using var app = await TestWebHost.StartAsync(services: s =>
            s.AddSingleton(new PhotinoWindow()).AddTransient<IFileExporter, PhotinoFileExporter>());
        var path = Path.Combine(Path.GetTempPath(), $"saved-{Guid.NewGuid():N}.csv");
        // The UTF-8 bytes of a two-line CSV, compared byte for byte with the saved file.
        byte[] body = [.. "a;b\n1;2\n"u8];
        try
        {
            Environment.SetEnvironmentVariable("PHOTINO_SAVE_FILE_PATH", path);
            var saved = await app.UiClient().PostAsync($"{Ui}/system/save-file?name=day.csv", new ByteArrayContent(body));
            Assert.Equal(HttpStatusCode.NoContent, saved.StatusCode);
            Assert.Equal(body, await File.ReadAllBytesAsync(path));

            File.Delete(path);
            // With the variable unset the dialog counts as cancelled: the route still answers 204
            // but writes no file.
            Environment.SetEnvironmentVariable("PHOTINO_SAVE_FILE_PATH", null);
            var cancelled = await app.UiClient().PostAsync($"{Ui}/system/save-file?name=day.csv", new ByteArrayContent(body));
            Assert.Equal(HttpStatusCode.NoContent, cancelled.StatusCode);
            Assert.False(File.Exists(path));
        }
        finally
        {
            // Clears the variable even after a failed assert, because it is process-wide and later
            // tests would see it.
            Environment.SetEnvironmentVariable("PHOTINO_SAVE_FILE_PATH", null);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Starts pdftotext, which must be on PATH, with "-" as the output argument so the text goes to
    /// standard output. Standard output is read to the end before WaitForExit, so a large output
    /// cannot fill the pipe and stall the child process.
    /// </summary>
    private static string PdfText(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
