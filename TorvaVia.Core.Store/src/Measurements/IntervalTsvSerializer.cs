/*
 * Turns measurement intervals into tab-separated text and back. ToTsv writes one header line, then
 * one line per interval built by AppendTsvRecord, which reads each interval through its
 * SensorInterval form. FromTsv drops the header and hands each remaining line to FromTsvRecord,
 * which reads cells purely by position. The writer's cell order and the reader's fixed indexes
 * must stay in step: nine scalar cells, 31 Leq band cells, 31 MaxF band cells, two signature
 * counters and an optional Base64 signature.
 */
using DrabeLix.SensorInterface;
using System.Globalization;
using System.Text;
using Interval = TorvaVia.Core.Models.Interval;
using SensorInterval = DrabeLix.SensorInterface.Interval;
namespace TorvaVia.Core.Store.Measurements
{
    public class IntervalTsvSerializer
    {
        /// <summary>
        /// Converts a list of intervals to a serialized TSV format string
        /// </summary>
        /// <exception cref="InvalidOperationException">A spectrum does not have 31 bands.</exception>
        public static string ToTsv(IEnumerable<Interval> measurementData)
        {
            var intervals = measurementData.ToArray();
            var stringBuilder = new StringBuilder();
            // The header always lists the Signature column and a trailing version cell, so it has
            // 75 cells while a data line has 73, or 74 when signed.
            stringBuilder.AppendLine(BuildTsvHeader());
            foreach (var interval in intervals)
            {
                AppendTsvRecord(stringBuilder, interval);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Parses a TSV file into a list of Intervals.
        /// </summary>
        public static List<Interval> FromTsv(string tsv)
        {
            // Splitting on the same newline that AppendLine writes, with empty entries removed,
            // keeps the final line break from producing an empty record; Skip(1) drops the header
            // without checking its version cell.
            var records = tsv
                .Split([System.Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
                .Skip(1);
            return records.Select(FromTsvRecord).ToList();
        }

        private static string BuildTsvHeader()
        {
            List<string> header =
               [
                "Timestamp",
                "SecondsIntegrated",
                "State",
                "LeqA",
                "LeqC",
                "LeqZ",
                "MaxFA",
                "MaxFC",
                "MaxFZ",
                .. Enumerable.Range(1, 31).Select(index => $"LeqBand{index}"),
                .. Enumerable.Range(1, 31).Select(index => $"MaxFBand{index}"),
                "SignatureBlockNumber",
                "IntegrationsInSignature",
                "Signature",
                "v" + Constants.CurrentIntervalTsvVersion.ToString(CultureInfo.InvariantCulture)
                ];
            return string.Join('\t', header);
        }

        private static void AppendTsvRecord(StringBuilder stringBuilder, Interval interval)
        {
            // Every value below is read from this SensorInterval form of the interval.
            SensorInterval sensorInterval = interval;
            // The round-trip "O" format keeps the offset and full precision, and FromTsvRecord
            // parses it back with the same format.
            stringBuilder.Append($"{sensorInterval.IntervalTo.ToString("O", CultureInfo.InvariantCulture)}\t");
            stringBuilder.Append($"{SerializeInt(sensorInterval.SecondsIntegrated)}\t");
            // State is stored as its integer value and cast back to StateFlags when read.
            stringBuilder.Append($"{SerializeInt((int)sensorInterval.State)}\t");
            // Levels are rounded to one decimal digit, so 63.46 is written as 63.5 and reads back
            // as 63.5, not the original value.
            stringBuilder.Append($"{SerializeDecimal(sensorInterval.LeqA)}\t");
            stringBuilder.Append($"{SerializeDecimal(sensorInterval.LeqC)}\t");
            stringBuilder.Append($"{SerializeDecimal(sensorInterval.LeqZ)}\t");
            stringBuilder.Append($"{SerializeDecimal(sensorInterval.MaxFA)}\t");
            stringBuilder.Append($"{SerializeDecimal(sensorInterval.MaxFC)}\t");
            stringBuilder.Append($"{SerializeDecimal(sensorInterval.MaxFZ)}\t");
            // This check runs after nine cells are already appended, but the exception ends ToTsv,
            // so no partial text is returned; the reader's fixed ranges 9..40 and 40..71 rely on
            // exactly 31 bands each.
            if (sensorInterval.LeqSpectrum.Length != 31 || sensorInterval.MaxFSpectrum.Length != 31)
            {
                throw new InvalidOperationException("LeqSpectrum and MaxFSpectrum have to have a length of 31!");
            }
            stringBuilder.AppendJoin('\t', sensorInterval.LeqSpectrum.Select(SerializeDecimal));
            stringBuilder.Append('\t');
            stringBuilder.AppendJoin('\t', sensorInterval.MaxFSpectrum.Select(SerializeDecimal));
            stringBuilder.Append('\t');
            stringBuilder.Append($"{SerializeInt(sensorInterval.SignatureBlockNumber)}\t");
            // No tab follows this cell, so an unsigned interval ends here with 73 cells.
            stringBuilder.Append($"{SerializeInt(sensorInterval.IntervalsInSignature)}");
            // An empty signature writes no cell at all; FromTsvRecord then restores it as an empty
            // array.
            if (sensorInterval.Signature.Any())
            {
                stringBuilder.Append($"\t{Convert.ToBase64String(sensorInterval.Signature)}");
            }
            stringBuilder.AppendLine();
        }

        private static Interval FromTsvRecord(string tsvRecord)
        {
            var cells = tsvRecord.Split('\t');
            // A 74th cell can only be the signature; an unsigned line has exactly 73 cells, so
            // this is false for it.
            var hasSignaturePart = cells.Length > 73;
            // Cell indexes mirror AppendTsvRecord: cells 0 to 8 are the scalars, the range 9..40
            // takes indexes 9 through 39 for the 31 Leq bands, 40..71 takes 40 through 70 for the
            // MaxF bands, and 71 and 72 hold the signature counters.
            return new(
                IntervalTo: DateTimeOffset.ParseExact(cells[0], "O", CultureInfo.InvariantCulture),
                SecondsIntegrated: ParseInt(cells[1]),
                State: (StateFlags)ParseInt(cells[2]),
                LeqA: ParseDecimal(cells[3]),
                LeqC: ParseDecimal(cells[4]),
                LeqZ: ParseDecimal(cells[5]),
                MaxFA: ParseDecimal(cells[6]),
                MaxFC: ParseDecimal(cells[7]),
                MaxFZ: ParseDecimal(cells[8]),
                LeqSpectrum: cells[9..40].Select(ParseDecimal).ToArray(),
                MaxFSpectrum: cells[40..71].Select(ParseDecimal).ToArray(),
                SignatureBlockNumber: ParseInt(cells[71]),
                IntervalsInSignature: ParseInt(cells[72]),
                Signature: hasSignaturePart ? Convert.FromBase64String(cells[73]) : [])
            { };
        }

        /// <summary>
        /// Converts a string representation of a decimal number in Invariant format with one decimal digit to a decimal value.
        /// </summary>
        private static decimal ParseDecimal(string value)
            => decimal.Parse(
                value.Trim(),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a decimal value to a string representation with one decimal digit in Invariant format.
        /// </summary>
        private static string SerializeDecimal(decimal value)
            => value.ToString("F1", CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a string representation of an enumeration (represented by integer values) in Invariant format to an int value.
        /// </summary>
        private static int ParseInt(string value)
            => int.Parse(
                value.Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts an integer value to a string representation of an enumeration (represented by integer values) in Invariant format.
        /// </summary>
        private static string SerializeInt(int value)
            => value.ToString("D", CultureInfo.InvariantCulture);
    }
}
