using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ScottPlot;

namespace PelroLix.Reports;

/// <summary>
/// <see href="https://scottplot.net/">ScottPlot</see> integration for
/// <see href="https://www.questpdf.com">QuestPDF</see>.
/// </summary>
public static class ChartImageExtensions
{
    /// <summary>
    /// Target rasterization resolution for plot images.
    /// </summary>
    private const int ChartRasterDpi = 216;

    /// <summary>
    /// Embeds a ScottPlot plot as a raster image.
    ///
    /// The plot's <c>ScaleFactor</c> is set to <c>dpi / 72</c> so that rasterization occurs at the
    /// resolution QuestPDF requests for the image.
    /// </summary>
    public static void ChartImage(this IContainer container, Action<Plot> configure)
    {
        container.Image(payload =>
        {
            // PDF points are 1/72 inch, so at the 216 dpi requested below the scale is 3 and
            // ScottPlot draws three pixels per point.
            var scale = (float)payload.Dpi / 72f;
            var plot = new Plot { ScaleFactor = scale };
            // The caller configures a fresh plot each time the callback runs, so any state it sets
            // does not carry between calls.
            configure(plot);
            // The pixel size comes from QuestPDF and already includes the DPI, so the PNG fills
            // the image area without resampling.
            return plot.GetImageBytes(
                payload.ImageSize.Width,
                payload.ImageSize.Height,
                ScottPlot.ImageFormat.Png);
        })
        // Rasterization at the target DPI (scale factor = dpi / 72).
        .WithRasterDpi(ChartRasterDpi)
        // ScottPlot already produces sharp text/lines; stronger compression creates
        // blurriness inside diagrams, so the best quality is used.
        .WithCompressionQuality(ImageCompressionQuality.Best);
    }
}
