/*
 * A QuestPDF component that builds a titled table, with one row per entry in the measurement's
 * value profile. Each row shows the entry's notification, warning and limit thresholds and the
 * highest measured value that is not excluded. That value is coloured by the highest threshold it
 * exceeds. Each entry adds exactly five cells in the same order as the five column definitions, so
 * rows stay aligned. The measured data comes from the single series in the supplied list whose
 * spec matches the profile entry. When the profile is null, only the heading and an empty table
 * are rendered.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PelroLix.Reports;

public class ValueProfileWithLimitsSummaryBlock(
    IStringLocalizer loc,
    ICoreMeasurement measurement,
    List<ValueSeries> valueSeries
) : IComponent
{
    private readonly IStringLocalizer _loc = loc;
    private readonly ICoreMeasurement _measurement = measurement;
    private readonly List<ValueSeries> _valueSeries = valueSeries;
    public void Compose(IContainer container)
    {
        container
        .Column(column =>
        {
            column.Item()
                .PaddingBottom(5)
                .Text(_loc["Value Profile and Limits"])
                .Style(TextStyles.H3Style);
            column.Item()
            .Table(table =>
            {
                // A flexible first column holds the name, three narrow fixed columns hold the
                // thresholds, and a wider fixed column holds the maximum.
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn();
                    columns.ConstantColumn(30);
                    columns.ConstantColumn(30);
                    columns.ConstantColumn(30);
                    columns.ConstantColumn(75);
                });
                if (_measurement.ValueProfile != null)
                {
                    foreach (var p in _measurement.ValueProfile.Values)
                    {
                        var (caption, unit, italic) = p.GetDisplayValues();
                        CommonElements.SimpleTableCell(table.Cell(), unit + " " + caption);
                        // A missing threshold still gets an empty cell, which keeps later cells in
                        // their columns.
                        if (p.UpperNotification != null)
                        {
                            CommonElements.SimpleTableCell(table.Cell())
                                .Text($">{p.UpperNotification}")
                                .FontColor(ReportColors.StateNotification)
                                .AlignRight();
                        }
                        else
                        {
                            CommonElements.SimpleTableCell(table.Cell());
                        }
                        if (p.UpperWarning != null)
                        {
                            CommonElements.SimpleTableCell(table.Cell())
                                .Text($">{p.UpperWarning}")
                                .FontColor(ReportColors.StateWarning)
                                .AlignRight();
                        }
                        else
                        {
                            CommonElements.SimpleTableCell(table.Cell());
                        }
                        if (p.UpperLimit != null)
                        {
                            CommonElements.SimpleTableCell(table.Cell())
                                .Text($">{p.UpperLimit}")
                                .FontColor(ReportColors.StateError)
                                .AlignRight();
                        }
                        else
                        {
                            CommonElements.SimpleTableCell(table.Cell());
                        }
                        // Single throws unless exactly one series matches this profile entry's
                        // spec. Excluded samples are dropped before the maximum is taken.
                        var data = _valueSeries.Single(s => s.ValueSpec.ValueSpec == p.ValueSpec).Values
                            .Where(v => !v.Excluded).ToList();
                        // A dash stands in for the maximum when no usable samples remain.
                        if (data.Count == 0)
                        {
                            CommonElements.SimpleTableCell(table.Cell())
                                .Text("–")
                                .AlignRight();
                        }
                        else
                        {
                            var maxVal = data.Max(v => v.Value);
                            var maxColor = ReportColors.StateOk;
                            // A comparison with a null threshold is false for nullable operands,
                            // so an absent threshold never changes the colour. The checks run from
                            // lowest to highest, so the last one exceeded wins. For example, a
                            // maximum of 12 with thresholds 8, 10 and 15 ends in the warning
                            // colour.
                            if (maxVal > p.UpperNotification)
                                maxColor = ReportColors.StateNotification;
                            if (maxVal > p.UpperWarning)
                                maxColor = ReportColors.StateWarning;
                            if (maxVal > p.UpperLimit)
                                maxColor = ReportColors.StateError;
                            CommonElements.SimpleTableCell(table.Cell())
                                .Text(_loc["Max {0}", maxVal])
                                .FontColor(maxColor)
                                .AlignRight();
                        }
                    }
                }
            });
        });
    }

    private void LimitCol(TableDescriptor table, ValueSeries series, string unit, decimal? valLimit, Color colLimit)
    {
    }
}
