/*
 * Renders the sensors used by a measurement, optionally limited to one day, with each calibration
 * expiry coloured by whether it had passed by that day. Rows are built once in the constructor,
 * and Compose only draws them.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
namespace PelroLix.Reports;

internal class SensorInfoBlock : IComponent
{
    private record SensorInfoRow(string SerialNumber, DateTime? CalibrationValidTo);

    private readonly IStringLocalizer _loc;
    private readonly DateOnly? _day;
    private readonly List<SensorInfoRow> _sensors;

    public SensorInfoBlock(
        IStringLocalizer loc,
        ICoreMeasurement measurement,
        DateOnly? day = null)
    {
        _loc = loc;
        _day = day;

        // Without a day, all recordings are listed and no calibration date is shown.
        IEnumerable<ICoreRecording> recordingsOfInterest = measurement.CoreRecordings;

        if (day is not null)
        {
            recordingsOfInterest = measurement.CoreRecordings
                .FixupRecordingBounds()
                .FilterForMeasurementDay(day.Value, measurement.DayBoundary).Select(r => r.Recording);
        }

        // Distinct compares record values, so recordings sharing serial and expiry collapse into
        // one row. The same serial with different expiries stays as separate rows. A missing
        // serial shows a placeholder.
        this._sensors = recordingsOfInterest
            .Select(c => new SensorInfoRow(c.SensorSerialNumber ?? "<Unknown>", c.GetSensorCertificate()?.NotAfter))
            .Distinct()
            .ToList();
    }

    public void Compose(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().PaddingBottom(5).Text(_loc["Sensor"]).Style(TextStyles.H3Style);

            foreach (var record in _sensors)
            {
                column.Item().Text(record.SerialNumber);

                if (_day is not null && record.CalibrationValidTo is not null)
                {
                    var span = column.Item().Text(_loc["Calibration valid to: {0}", record.CalibrationValidTo.Value.ToString("d")]);
                    // An expiry before midnight at the start of the day is red, and an expiry
                    // later that same day counts as valid.
                    if (record.CalibrationValidTo.Value < _day.Value.ToDateTime(TimeOnly.MinValue))
                    {
                        span.FontColor(Colors.Red.Medium);
                    }
                    else
                    {
                        span.FontColor(Colors.Green.Darken1);
                    }
                }
            }
        });
    }
}
