/*
 * Writes leveling statistics as tab-separated text with a header line and reads them back by fixed
 * cell position. Each row holds the timestamp, mode, cycle count and three line-level values in
 * cells 0 to 5. Then comes one 12-cell block per circuit in the order A, C, Z, starting at cells
 * 6, 18 and 30. AppendCircuitTsvPart writes a missing circuit as 12 empty cells, and
 * CircuitStatsFromTsv turns an all-blank block back into null, so optional circuits survive a
 * round trip. Header names, writer order and reader offsets must be changed together.
 */
using PelroLix;
using System.Globalization;
using System.Text;

namespace TorvaVia.Core.Store.Measurements
{
    public static class LevelingStatisticsTsvSerializer
    {
        /// <summary>
        /// Rows are written in the enumeration order of stats; an empty sequence yields just the
        /// header line.
        /// </summary>
        public static string ToTsv(IEnumerable<LevelingStatistics> stats)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(BuildTsvHeader());
            foreach (var row in stats)
            {
                AppendTsvRecord(stringBuilder, row);
            }
            return stringBuilder.ToString();
        }

        public static List<LevelingStatistics> FromTsv(string tsv)
        {
            // The header line is skipped without reading its version cell, and empty entries are
            // dropped so a trailing line break adds no record.
            var records = tsv
                .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1);
            return records.Select(FromTsvRecord).ToList();
        }

        private static string BuildTsvHeader()
        {
            // The header has 43 cells: six row cells, 36 circuit cells and the version cell, which
            // lines up with the empty cell after a data row's final tab.
            List<string> header =
                [
                    "StatisticsTo",
                    "Mode",
                    "LevelingCycles",
                    "LineLevelLeq",
                    "LineLevelMin",
                    "LineLevelMax",
                    .. GetCircuitStatsHeaderCells("A"),
                    .. GetCircuitStatsHeaderCells("C"),
                    .. GetCircuitStatsHeaderCells("Z"),
                    "v" + Constants.CurrentLevelingStatisticsTsvVersion.ToString(CultureInfo.InvariantCulture)
                ];
            return string.Join('\t', header);
        }

        /// <summary>
        /// The label passed in is placed into each of the 12 names, so "A" gives
        /// CircuitA_GainReductionMean through CircuitA_LineFenledexCorrelationMax, matching the 12
        /// cells AppendCircuitTsvPart writes.
        /// </summary>
        private static IEnumerable<string> GetCircuitStatsHeaderCells(string w)
        {
            return
                [
                    $"Circuit{w}_GainReductionMean",
                    $"Circuit{w}_GainReductionMin",
                    $"Circuit{w}_GainReductionMax",
                    $"Circuit{w}_LineLevelLeq",
                    $"Circuit{w}_LineLevelMin",
                    $"Circuit{w}_LineLevelMax",
                    $"Circuit{w}_CompensatedRelevantFenledexLeq",
                    $"Circuit{w}_CompensatedRelevantFenledexMin",
                    $"Circuit{w}_CompensatedRelevantFenledexMax",
                    $"Circuit{w}_LineFenledexCorrelationMean",
                    $"Circuit{w}_LineFenledexCorrelationMin",
                    $"Circuit{w}_LineFenledexCorrelationMax"
                ];
        }

        private static void AppendTsvRecord(StringBuilder stringBuilder, LevelingStatistics row)
        {
            // Every cell, including the last circuit cell, is followed by a tab, so a data row
            // always has 42 tabs.
            stringBuilder.Append($"{row.StatisticsTo.ToString("O", CultureInfo.InvariantCulture)}\t");
            // Mode is written as its integer value; Enum.Parse in FromTsvRecord accepts that
            // numeric text.
            stringBuilder.Append($"{SerializeInt((int)row.Mode)}\t");
            stringBuilder.Append($"{SerializeInt(row.LevelingCycles)}\t");
            // Line levels and gain values use 2 decimals, while FENLEDEX and correlation values use 3.
            // For example, 0.8765 is written as 0.877.
            stringBuilder.Append($"{SerializeDecimal(row.LineLevelLeq, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(row.LineLevelMin, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(row.LineLevelMax, 2)}\t");
            // The A, C, Z order here fixes the offsets 6, 18 and 30 used in FromTsvRecord.
            AppendCircuitTsvPart(stringBuilder, row.StatsA);
            AppendCircuitTsvPart(stringBuilder, row.StatsC);
            AppendCircuitTsvPart(stringBuilder, row.StatsZ);
            stringBuilder.AppendLine();
        }

        private static void AppendCircuitTsvPart(StringBuilder stringBuilder, LevelingStatisticsCircuit? circuit)
        {
            // A missing circuit still takes 12 cells so the blocks after it stay at their fixed
            // offsets; for example, a null StatsC leaves cells 18 to 29 empty and StatsZ still
            // starts at 30.
            if (circuit == null)
            {
                stringBuilder.Append(Enumerable.Repeat('\t', 12).ToArray());
                return;
            }
            // Through circuit?. each value arrives as a nullable decimal and goes through the
            // overload that writes an empty cell for null; each cell is followed by a tab,
            // matching the 12 tabs of the null branch.
            stringBuilder.Append($"{SerializeDecimal(circuit?.GainReductionMean, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.GainReductionMin, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.GainReductionMax, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.LineLevelLeq, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.LineLevelMin, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.LineLevelMax, 2)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.CompensatedRelevantFenledexLeq, 3)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.CompensatedRelevantFenledexMin, 3)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.CompensatedRelevantFenledexMax, 3)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.LineFenledexCorrelationMean, 3)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.LineFenledexCorrelationMin, 3)}\t");
            stringBuilder.Append($"{SerializeDecimal(circuit?.LineFenledexCorrelationMax, 3)}\t");
        }

        private static LevelingStatistics FromTsvRecord(string tsvRecord)
        {
            // Splitting on every tab keeps empty cells, which is what lets a blank circuit block
            // be detected by position.
            var cells = tsvRecord.Split('\t');
            // Line levels use ParseDecimal, so an empty cell among cells 3 to 5 makes
            // decimal.Parse throw rather than yield a default.
            return new LevelingStatistics()
            {
                StatisticsTo = DateTimeOffset.ParseExact(cells[0], "O", CultureInfo.InvariantCulture),
                Mode = Enum.Parse<LevelerModes>(cells[1]),
                LevelingCycles = ParseInt(cells[2]),
                LineLevelLeq = ParseDecimal(cells[3]),
                LineLevelMin = ParseDecimal(cells[4]),
                LineLevelMax = ParseDecimal(cells[5]),
                StatsA = CircuitStatsFromTsv(cells, 6),
                StatsC = CircuitStatsFromTsv(cells, 6 + 12),
                StatsZ = CircuitStatsFromTsv(cells, 6 + 2 * 12)
            };
        }

        private static LevelingStatisticsCircuit? CircuitStatsFromTsv(string[] fields, int offset)
        {
            // Skip and Take return fewer cells on a short row, and All is true for an empty
            // sequence, so a row that ends before a block also yields null for that circuit; a
            // block with any non-blank cell is parsed in full.
            if (fields.Skip(offset).Take(12).All(string.IsNullOrWhiteSpace))
            {
                return null;
            }
            // The first six cells go through ParseDecimal and must hold numbers, while the six
            // FENLEDEX and correlation cells may be blank and come back as null.
            return new LevelingStatisticsCircuit()
            {
                GainReductionMean = ParseDecimal(fields[offset]),
                GainReductionMin = ParseDecimal(fields[offset + 1]),
                GainReductionMax = ParseDecimal(fields[offset + 2]),
                LineLevelLeq = ParseDecimal(fields[offset + 3]),
                LineLevelMin = ParseDecimal(fields[offset + 4]),
                LineLevelMax = ParseDecimal(fields[offset + 5]),
                CompensatedRelevantFenledexLeq = ParseNullableDecimal(fields[offset + 6]),
                CompensatedRelevantFenledexMin = ParseNullableDecimal(fields[offset + 7]),
                CompensatedRelevantFenledexMax = ParseNullableDecimal(fields[offset + 8]),
                LineFenledexCorrelationMean = ParseNullableDecimal(fields[offset + 9]),
                LineFenledexCorrelationMin = ParseNullableDecimal(fields[offset + 10]),
                LineFenledexCorrelationMax = ParseNullableDecimal(fields[offset + 11])
            };
        }

        /// <summary>
        /// Converts a string representation of a decimal number in Invariant format to a decimal value.
        /// </summary>
        private static decimal ParseDecimal(string value)
            => decimal.Parse(
                value.Trim(),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a string representation of a decimal number in Invariant format or <see cref="string.Empty"/> to a decimal value.
        /// </summary>
        private static decimal? ParseNullableDecimal(string value)
            => string.IsNullOrWhiteSpace(value)
                ? null
                : ParseDecimal(value);

        /// <summary>
        /// Converts a decimal value to a string representation of a decimal number in Invariant format with the given number of decimal digits.
        /// </summary>
        private static string SerializeDecimal(decimal value, int precision = 1)
            => value.ToString($"F{precision}", CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a nullable decimal value to a string representation in Invariant format with the given number of decimal digits, or <see cref="string.Empty"/> if it has no value.
        /// </summary>
        private static string SerializeDecimal(decimal? value, int precision = 1)
            => value.HasValue
                ? SerializeDecimal(value.Value, precision)
                : string.Empty;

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
