/*
 * Renders a titled table of the A, C and Z offsets in force during one measurement day. Recordings
 * are trimmed to the day and merged into runs with identical offsets. Each run's time span is then
 * clamped to the range covered by the given intervals and printed as one table row.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
namespace PelroLix.Reports;
public class OffsetsInfoBlock(IStringLocalizer loc, ICoreMeasurement measurement, List<ICoreInterval> intervals, DateOnly dataDay) : IComponent
{
    private record OffsetsInfo(DateTimeOffset From, DateTimeOffset To, decimal OffsetA, decimal OffsetC, decimal OffsetZ);

    private readonly IStringLocalizer _loc = loc;

    /// <summary>
    /// Computed once at construction: recording bounds are fixed up and filtered to the data day
    /// using the measurement's day boundary, then reduced to runs of equal offsets.
    /// </summary>
    private readonly IEnumerable<OffsetsInfo> _offsetInfos = ConsolidateOffsets(measurement
        .CoreRecordings.FixupRecordingBounds()
        .FilterForMeasurementDay(dataDay, measurement.DayBoundary)
        .Select(rec => new OffsetsInfo(rec.From, rec.To, rec.Recording.OffsetA, rec.Recording.OffsetC, rec.Recording.OffsetZ)).ToList()).ToList();

    /// <summary>
    /// Merges neighbouring entries whose three offsets all match, keeping the run's first From and
    /// its last entry's To. Example: 00-01 (1,2,3), 01-02 (1,2,3), 02-03 (4,2,3) yields 00-02 and
    /// 02-03. Only neighbours are compared, in the order given. Empty input yields nothing.
    /// </summary>
    private static IEnumerable<OffsetsInfo> ConsolidateOffsets(List<OffsetsInfo> infoLines)
    {
        if (infoLines.Any())
        {
            OffsetsInfo? last = null;
            DateTimeOffset start = infoLines.First().From;

            foreach (var line in infoLines)
            {
                if (last is not null && (line.OffsetA != last.OffsetA || line.OffsetC != last.OffsetC || line.OffsetZ != last.OffsetZ))
                {
                    yield return last with { From = start };
                    start = line.From;
                }
                last = line;
            }
            // Emits the final run, which the loop never closes itself.
            yield return last! with { From = start };
        }
    }

    /// <summary>
    /// The lower bound is the earliest interval start (its end less its integration time), the
    /// upper bound the latest IntervalTo. With no intervals, no clamping takes place.
    /// </summary>
    private readonly DateTimeOffset _minDt = intervals.Any() ? intervals.Min(i => i.IntervalTo.AddSeconds(-i.SecondsIntegrated)) : DateTimeOffset.MinValue;
    private readonly DateTimeOffset _maxDt = intervals.Any() ? intervals.Max(i => i.IntervalTo) : DateTimeOffset.MaxValue;

    public void Compose(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().PaddingBottom(5).Text(_loc["Offsets"]).Style(TextStyles.H3Style);
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(90);
                    columns.ConstantColumn(52);
                    columns.ConstantColumn(52);
                    columns.ConstantColumn(52);
                });

                foreach (var (start, end, a, c, z) in _offsetInfos)
                {
                    // Clamps each run to the interval range, so a run starting before the first
                    // interval shows that interval's start. With no intervals, the MinValue and
                    // MaxValue bounds leave times unchanged.
                    var s = _minDt > start ? _minDt : start;
                    var e = _maxDt < end ? _maxDt : end;

                    table.Cell().SimpleTableCell($"{s:t} - {e:t}");
                    table.Cell().SimpleTableCell($"{a} dBA");
                    table.Cell().SimpleTableCell($"{c} dBC");
                    table.Cell().SimpleTableCell($"{z} dBZ");
                }
            });
        });
    }
}
