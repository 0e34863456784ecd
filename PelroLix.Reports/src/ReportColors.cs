/*
 * Shared colour constants: a ScottPlot palette for chart series and four QuestPDF colours for ok,
 * notification, warning and error states.
 */
using ScottPlot;
namespace PelroLix.Reports;

public static class ReportColors
{
    /// <summary>
    /// Holds six ScottPlot colours, which are a different type from the QuestPDF colours below.
    /// </summary>
    public static Color[] ChartDefaultColors =
       [
           Color.FromHex("#62B6CE"), Color.FromHex("#6f83d5"), Color.FromHex("#ba3792"), Color.FromHex("#ea455c"),
           Color.FromHex("#805906"), Color.FromHex("#800f06")
       ];

    public static QuestPDF.Infrastructure.Color StateOk = QuestPDF.Infrastructure.Color.FromHex("#34974A");
    public static QuestPDF.Infrastructure.Color StateNotification = QuestPDF.Infrastructure.Color.FromHex("#FCBC00");
    public static QuestPDF.Infrastructure.Color StateWarning = QuestPDF.Infrastructure.Color.FromHex("#fc6500");
    public static QuestPDF.Infrastructure.Color StateError = QuestPDF.Infrastructure.Color.FromHex("#DE000C");
}
