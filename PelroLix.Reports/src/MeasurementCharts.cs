using ScottPlot;

namespace PelroLix.Reports;

/// <summary>
/// ScottPlot diagrams for the PDF report.
/// </summary>
internal static class MeasurementCharts {

    public static void RenderDayOverviewChart(Plot plot, List<ValueSeries> valueSeries,
        IReadOnlyList<ExcludedRange> excludedRanges = null) {
        // With no series there is nothing to draw, and Min/Max below would throw on an empty
        // sequence.
        if (!valueSeries.Any()) {
            return;
        }

        // The x range comes from the first series only; other series outside it are clipped by the
        // axis limits.
        DateTimeOffset min = valueSeries.First().Values.Min(i => i.Dt);
        DateTimeOffset max = valueSeries.First().Values.Max(i => i.Dt);
        TimeSpan timeRange = max - min;
        // A span under 12 minutes is widened equally on both sides, e.g. 4 min of data gets 4 min
        // added before and after.
        if (timeRange < MinTimeRange) {
            // If the readings span less than 12 min,
            // the chart is widened so that it spans 12 min.
            TimeSpan extent = (MinTimeRange - timeRange) / 2;
            min = min.Add(-extent);
            max = max.Add(extent);
        }

        // The minimum spans all series so the fill reaches below every line, e.g. 43.7 gives floor
        // 40 and a bottom of 30.
        decimal minValue = valueSeries.Min(vs => vs.Values.Min(vv => vv.Value));
        // Bottom of the area: 10 below the minimum rounded down to a multiple of ten.
        double areaBottom = (double)Math.Floor(minValue / 10) * 10 - 10;

        bool firstFilled = true;
        int colorIndex = 0;
        foreach (ValueSeries serie in valueSeries) {
            (string valueSpecName, string weighting, bool isFilled) = serie.ValueSpec.GetDisplayValues();
            // Colours repeat once there are more series than palette entries.
            Color color = ReportColors.ChartDefaultColors[colorIndex % ReportColors.ChartDefaultColors.Length];
            colorIndex++;

            (double[] xPositions, double[] yPositions) = GetDataPointsWithGaps(serie.Values);

            // Only the first series marked as filled gets an area; later filled series are drawn
            // as plain lines so areas never overlap.
            if (firstFilled && isFilled) {
                // Only the first filled series gets an area.
                firstFilled = false;
                double[] bottom = yPositions.Select(y => double.IsNaN(y) ? double.NaN : areaBottom).ToArray();
                // The area bottom copies the NaN of gap points, and one area is added per stretch
                // between them (ScottPlot's FillY draws nothing once its data hold a NaN), so the
                // fill leaves the same gaps as the line; the last area carries the legend entry.
                ScottPlot.Plottables.FillY fillY = null!;
                foreach ((double[] runX, double[] runY, double[] runBottom) in NaNFreeRuns(xPositions, yPositions, bottom)) {
                    fillY = plot.Add.FillY(runX, runY, runBottom);
                    fillY.FillColor = color.WithAlpha(180);
                    fillY.LineWidth = 0;
                }
                fillY.LegendText = weighting + " " + valueSpecName;

                // The line of the filled series is also drawn fully opaque.
                ScottPlot.Plottables.Scatter lineCover = plot.Add.Scatter(xPositions, yPositions);
                lineCover.Color = color;
                lineCover.LineWidth = 1;
                lineCover.MarkerSize = 0;
            } else {
                ScottPlot.Plottables.Scatter plainLine = plot.Add.Scatter(xPositions, yPositions);
                plainLine.Color = color;
                plainLine.LineWidth = 1;
                plainLine.MarkerSize = 0;
                plainLine.LegendText = weighting + " " + valueSpecName;
            }
        }

        // Lay the not-counted ranges over the chart as lightened bands
        foreach (ExcludedRange range in excludedRanges ?? []) {
            // Range bounds are converted to the offset of the first series so their OA dates line
            // up with the x values, which use DateTime in the data's own offset.
            ScottPlot.Plottables.HorizontalSpan span = plot.Add.HorizontalSpan(range.From.ToOffset(min.Offset).DateTime.ToOADate(), range.To.ToOffset(min.Offset).DateTime.ToOADate());
            span.FillStyle.Color = Colors.White.WithAlpha(170);
            span.LineStyle.Width = 0;
        }

        TimeOnlyBottomAxis(plot);
        plot.Axes.SetLimitsX(min.DateTime.ToOADate(), max.DateTime.ToOADate());
        plot.Axes.Left.TickGenerator = MajorMinorTicks(10, 2);
        ApplyCommonStyle(plot);

        Legend legend = plot.ShowLegend(Alignment.LowerRight, Orientation.Vertical);
        legend.FontName = FontLoader.FontInter;
        legend.FontSize = 9;
        legend.SymbolWidth = 13;
        legend.SymbolPadding = 3;
        legend.InterItemPadding = new PixelPadding(0);
        legend.Padding = new PixelPadding(4);
        legend.BackgroundColor = Colors.White.WithAlpha(200);
    }

    public static void RenderViolationChart(Plot plot, List<ValuePoint> valuePoints, decimal limitValue) {
        double limitValueDouble = (double)limitValue;

        // 1. Add the data points with sensor gaps
        (double[] xPositions, double[] yPositions) = GetDataPointsWithGaps(valuePoints);
        ScottPlot.Plottables.Scatter scatter = plot.Add.Scatter(xPositions, yPositions);
        scatter.Color = ReportColors.ChartDefaultColors[0];
        scatter.LineWidth = 1;
        scatter.MarkerSize = 0;

        // 2. Set the x-axis limits (= range of the readings)
        DateTimeOffset min = valuePoints.Min(i => i.Dt);
        DateTimeOffset max = valuePoints.Max(i => i.Dt);
        TimeOnlyBottomAxis(plot);
        plot.Axes.SetLimitsX(min.DateTime.ToOADate(), max.DateTime.ToOADate());

        // 3. Set the y-axis limits, including the threshold
        double yMin = (double)valuePoints.Min(v => v.Value);
        double yMax = (double)valuePoints.Max(v => v.Value);
        // The y range always includes the limit line, even when every value lies far from it.
        double yLimitMin = Math.Min(yMin, limitValueDouble);
        double yLimitMax = Math.Max(yMax, limitValueDouble);
        // Minimum width of 3dB (1.5 above and below the mean)
        if (yLimitMax - yLimitMin < 3) {
            // A narrow range is centred on its midpoint, e.g. 60 to 61 becomes 59 to 62, before
            // 0.5 of padding is added on each side.
            double mean = (yLimitMin + yLimitMax) / 2;
            yLimitMin = mean - 1.5;
            yLimitMax = mean + 1.5;
        }
        plot.Axes.SetLimitsY(yLimitMin - 0.5, yLimitMax + 0.5);

        // 4. Add the limit line
        ScottPlot.Plottables.HorizontalLine limitLine = plot.Add.HorizontalLine(limitValueDouble, 2, null);
        limitLine.Color = Colors.Red;
        limitLine.LineWidth = 1;

        // 5. Add the design elements
        ApplyCommonStyle(plot);
    }

    /// <summary>
    /// Switches the bottom axis to date/time ticks and labels them with the time only ("HH:mm").
    /// </summary>
    private static void TimeOnlyBottomAxis(Plot plot) {
        // The label format is set only if ScottPlot returns its automatic date/time generator; any
        // other generator keeps its default labels.
        if (plot.Axes.DateTimeTicksBottom().TickGenerator is ScottPlot.TickGenerators.DateTimeAutomatic gen) {
            gen.LabelFormatter = dt => dt.ToString("HH:mm");
        }
    }

    /// <summary>
    /// Common chart style: Inter tick labels at 9 pt, #E0E0E0 major and #F0F0F0 minor grid lines,
    /// axes in #888888.
    /// </summary>
    private static void ApplyCommonStyle(Plot plot) {
        plot.Axes.Bottom.TickLabelStyle.FontName = FontLoader.FontInter;
        plot.Axes.Left.TickLabelStyle.FontName = FontLoader.FontInter;
        plot.Axes.Bottom.TickLabelStyle.FontSize = 9;
        plot.Axes.Left.TickLabelStyle.FontSize = 9;

        plot.Grid.MajorLineColor = new Color(224, 224, 224);
        plot.Grid.MinorLineColor = new Color(240, 240, 240);
        plot.Grid.MinorLineWidth = 1;

        plot.Axes.Color(new Color(136, 136, 136));
    }

    /// <summary>
    /// Explicit tick positions from -400 to 400: every <paramref name="majorStep"/> a labelled major
    /// tick, in between unlabelled minor ticks every <paramref name="minorStep"/>.
    /// </summary>
    private static ScottPlot.TickGenerators.NumericManual MajorMinorTicks(int majorStep, int minorStep) {
        List<Tick> ticks = [];
        // The fixed range of -400 to 400 covers any level the chart can show; ticks outside the
        // visible range are not drawn.
        for (int v = -400; v <= 400; v += minorStep) {
            // Only multiples of the major step get a label, e.g. with steps 10 and 2 it labels 40
            // and leaves 42 to 48 blank.
            bool major = v % majorStep == 0;
            ticks.Add(new Tick(v, major ? v.ToString() : string.Empty, major));
        }
        return new ScottPlot.TickGenerators.NumericManual([.. ticks]);
    }

    /// <summary>
    /// Builds the x/y arrays of the line: where two points lie more than 62 s apart, NaN points are
    /// inserted so that ScottPlot interrupts the line.
    /// </summary>
    private static (double[] X, double[] Y) GetDataPointsWithGaps(IEnumerable<ValuePoint> values) {
        List<double> xPositions = [];
        List<double> yPositions = [];
        DateTimeOffset? previous = null;

        // Sort by Date
        foreach (ValuePoint d in values.OrderBy(v => v.Dt)) {
            // More than 62 s between points counts as a sensor gap; readings about a minute apart
            // stay connected with some tolerance.
            if (previous.HasValue && d.Dt - previous.Value > TimeSpan.FromSeconds(62)) {
                // Two NaN points one second inside each edge of the gap break the line there
                // without moving the real points.
                xPositions.Add(previous.Value.DateTime.AddSeconds(1).ToOADate());
                yPositions.Add(double.NaN);
                xPositions.Add(d.Dt.DateTime.AddSeconds(-1).ToOADate());
                yPositions.Add(double.NaN);
            }
            previous = d.Dt;
            xPositions.Add(d.Dt.DateTime.ToOADate());
            yPositions.Add((double)d.Value);
        }
        return ([.. xPositions], [.. yPositions]);
    }

    /// <summary>
    /// Splits the arrays at the NaN gap markers into runs that hold no NaN.
    /// </summary>
    private static IEnumerable<(double[] X, double[] Y, double[] Bottom)> NaNFreeRuns(double[] x, double[] y, double[] bottom) {
        int start = 0;
        for (int i = 0; i <= y.Length; i++) {
            if (i < y.Length && !double.IsNaN(y[i])) continue;
            if (i > start) yield return (x[start..i], y[start..i], bottom[start..i]);
            start = i + 1;
        }
    }

    /// <summary>
    /// Minimum time span shown in the day overview chart.
    /// </summary>
    private static readonly TimeSpan MinTimeRange = TimeSpan.FromMinutes(12);
}
