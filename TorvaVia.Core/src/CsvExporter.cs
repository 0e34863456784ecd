/*
 * Builds semicolon-separated CSV exports of a measurement's values, either for one day or for
 * every stored day in date order. Both ExportMeasurement overloads create an in-memory stream and
 * pass its writer to WriteMeasurementDayToStream. That method fetches the day bundle from the
 * analysis service and writes an optional header plus one row per timestamp. The multi-day export
 * shares one writer across all days and decides for each day whether a header is still needed.
 */
using System.Globalization;
using PelroLix;

namespace TorvaVia.Core
{
    internal class CsvExporter(IMeasurementStore measurementStore, IMeasurementAnalysis measurementAnalysis) : ICsvExporter
    {
        private readonly IMeasurementStore _measurementStore = measurementStore;
        private readonly IMeasurementAnalysis _measurementAnalysis = measurementAnalysis;

        private const string CsvSeparator = ";";

        public async Task<Stream> ExportMeasurement(Guid measurementId)
        {
            var days =
                from day in _measurementStore.GetMeasurementDataDays(measurementId)
                orderby day
                select day;

            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);

            var withHeader = true;
            foreach (var day in days)
            {
                await WriteMeasurementDayToStream(writer, measurementId, day, withHeader);
                // Only the first day that wrote something gets the header line; a day without
                // value series writes nothing.
                await writer.FlushAsync();
                // The flush above is what makes Length count the text written so far. Without it,
                // buffered output would leave Length at zero and every day would repeat the
                // header.
                withHeader = stream.Length == 0;
            }

            await writer.FlushAsync();

            return stream;
        }

        public async Task<Stream> ExportMeasurement(Guid measurementId, DateOnly day)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);

            await WriteMeasurementDayToStream(writer, measurementId, day, true);

            await writer.FlushAsync();

            return stream;
        }

        public async Task WriteMeasurementDayToStream(StreamWriter writer, Guid measurementId, DateOnly day, bool withHeader)
        {
            var dayBundle = await _measurementAnalysis.GetMeasurementDayBundle(measurementId, day);

            if (!dayBundle.ValueSeries.Any()) { return; }

            if (withHeader)
            {
                List<string> columns = ["Timestamp"];

                columns.AddRange(
                    from valueSeries in dayBundle.ValueSeries
                    select HumanizeValueSpec(valueSeries.ValueSpec)
                );

                await writer.WriteLineAsync(string.Join(CsvSeparator, columns));
            }
            

            // Rows follow the first series' values, and every other series is read at the same
            // index. So all series are expected to hold at least as many values as the first one.
            for (int index = 0; index < dayBundle.ValueSeries.First().Values.Count; index++)
            {
                List<string> values = [dayBundle.ValueSeries.First().Values[index].Dt.ToString("O")];

                values.AddRange(
                    from valueSeries in dayBundle.ValueSeries
                    select valueSeries.Values[index].Value.ToString(CultureInfo.CurrentUICulture)
                );

                await writer.WriteLineAsync(string.Join(CsvSeparator, values));
            }
        }

        private static string HumanizeValueSpec(ValueWithLimit valueSpec)
        {
            // A column header is the title and unit joined by a space; for example, title "Level"
            // and unit "dB" give "Level dB".
            var (title, unit, _) = valueSpec.GetDisplayValues();

            return $"{title} {unit}";
        }
    }
}
