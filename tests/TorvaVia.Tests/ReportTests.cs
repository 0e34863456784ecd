using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Localization;
using PdfSharp.Pdf.IO;
using PelroLix;
using PelroLix.Reports;

namespace TorvaVia.Tests;

public class ReportTests
{
    private sealed class PlainLocalizer : IStringLocalizer
    {
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments));
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    private sealed record Recording(DateTimeOffset From, DateTimeOffset? To, string SensorSerialNumber) : ICoreRecording
    {
        public decimal OffsetA => 1.5m;
        public decimal OffsetC => 0m;
        public decimal OffsetZ => 0m;
        public X509Certificate2 GetSensorCertificate() => null!;
    }

    private sealed record Measurement(string Name, ValueProfile ValueProfile, IEnumerable<ICoreRecording> CoreRecordings,
        IReadOnlyList<ExcludedRange> ExcludedRanges) : ICoreMeasurement
    {
        public Guid Id { get; } = Guid.NewGuid();
        public TimeOnly DayBoundary => new(6, 0);
    }

    private sealed record Interval(DateTimeOffset IntervalTo, decimal LeqA, decimal MaxFA) : ICoreInterval
    {
        public int SecondsIntegrated => 60;
        public int StateValue => 0;
        public decimal LeqC => LeqA + 5;
        public decimal LeqZ => LeqA + 8;
        public decimal MaxFC => MaxFA + 5;
        public decimal MaxFZ => MaxFA + 8;
        public decimal[] LeqSpectrum => [];
        public decimal[] MaxFSpectrum => [];
        public int SignatureBlockNumber => 0;
        public int IntervalsInSignature => 0;
        public byte[] Signature => [];
        public ICoreInterval CloneWithOffsets(decimal offsetA, decimal offsetC, decimal offsetZ) =>
            this with { LeqA = LeqA + offsetA, MaxFA = MaxFA + offsetA };
        public void WriteSignedBytesTo(Span<byte> target) { }
    }

    [Fact]
    public void Day_report_writes_a_pdf_with_title_sensor_and_events()
    {
        var start = new DateTimeOffset(2026, 5, 3, 19, 0, 0, TimeSpan.FromHours(2));
        // Two hours of minute values around 80 dB, with ten minutes at 98 dB (limit 95) and an
        // excluded half hour.
        var intervals = Enumerable.Range(1, 120)
            .Select(i => (ICoreInterval)new Interval(start.AddMinutes(i), i is >= 40 and < 50 ? 98 : 78 + i % 7, 90 + i % 5))
            .ToList();
        var profile = new ValueProfile([new ValueWithLimit("Leq_A_1", 95, 90, 85), new ValueWithLimit("MaxF_A_1", null, null, null)]);
        var excluded = new ExcludedRange(Guid.NewGuid(), start.AddMinutes(80), start.AddMinutes(110), "Band change");
        var measurement = new Measurement("Main stage", profile, [new Recording(start, null, "SN-4711")], [excluded]);
        var series = MeasurementCoreAnalysis.GetMeasurementValueSeriesByValueProfile(measurement, intervals, []);
        List<Event> events = [new UserEvent(start.AddMinutes(30), 1, "Soundcheck finished")];
        var data = new MeasurementDayReportData(measurement, new DateOnly(2026, 5, 3), null!, series, intervals, events);

        var path = Path.Combine(Path.GetTempPath(), $"day-report-{Guid.NewGuid():N}.pdf");
        using (var file = File.Create(path))
            new MeasurementDayReport(new PlainLocalizer(), ReportLogos.TorvaVia, ReportFooters.CompanyFooter, data, false)
                .WriteReportToStream(file);

        // Overview page plus the events page (there are an event and an excluded range).
        Assert.Equal(2, PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount);
        var text = PdfText(path);
        File.Delete(path);
        Assert.Contains("Main stage", text);
        Assert.Contains("SN-4711", text);
        Assert.Contains("Soundcheck finished", text);
        Assert.Contains("Band change", text);
    }

    internal static string PdfText(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [path, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
