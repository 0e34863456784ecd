/*
 * Shared QuestPDF text styles in the Inter font at fixed sizes for body text, headings and footer.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PelroLix.Reports;

public static class TextStyles
{
    public static readonly TextStyle DefaultStyle = TextStyle.Default.FontFamily("Inter").FontSize(9);

    public static readonly TextStyle H1Style = TextStyle.Default.FontFamily("Inter").FontSize(16).Weight(FontWeight.Bold);

    public static readonly TextStyle H2Style = TextStyle.Default.FontFamily("Inter").FontSize(11).Weight(FontWeight.Bold);

    /// <summary>
    /// Sets only bold weight, with no font family or size, unlike the other styles.
    /// </summary>
    public static readonly TextStyle H3Style = TextStyle.Default.Weight(FontWeight.Bold);
    public static readonly TextStyle FooterStyle = TextStyle.Default.FontFamily("Inter").FontSize(8).Weight(FontWeight.Normal);
}
