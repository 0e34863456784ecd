/*
 * Lays out A4 report pages in QuestPDF with a shared header, content area and footer. The public
 * portrait and landscape methods both call one private page builder. That builder sets the page
 * size, margins and default text style, then fills the header, content and footer slots. The
 * header puts the title, and an optional subtitle, beside either a raster logo from the caller or
 * an SVG logo read from the assembly's embedded resources. The footer chooses a fixed line of text
 * for each footer value, and the table cell helpers give cells a light horizontal border.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;

namespace PelroLix.Reports;

public static class CommonElements
{
    public static IDocumentContainer DefaultPortraitPage(this IDocumentContainer document,
        ReportLogos logo,
        string title,
        Action<IContainer> contentHandler,
        byte[]? customLogo = null)
    {
        // This short overload always uses the company footer and passes no subtitle.
        return document.DefaultPortraitPage(logo, ReportFooters.CompanyFooter, title, null, contentHandler, customLogo);
    }

    public static IDocumentContainer DefaultPortraitPage(this IDocumentContainer document,
        ReportLogos logo,
        ReportFooters footer,
        string title,
        string? subtitle,
        Action<IContainer> contentHandler,
        byte[]? customLogo = null)
    {
        return document.DefaultPage(logo, footer, title, subtitle,
            landscape: false, contentHandler, customLogo);
    }

    public static IDocumentContainer DefaultLandscapePage(this IDocumentContainer document,
        ReportLogos logo,
        ReportFooters footer,
        string title,
        string? subtitle,
        Action<IContainer> contentHandler,
        byte[]? customLogo = null)
    {
        return document.DefaultPage(logo, footer, title, subtitle,
            landscape: true, contentHandler, customLogo);
    }

    /// <summary>
    /// Orientation changes only the page size; margins, text style, header and footer stay the same
    /// for portrait and landscape.
    /// </summary>
    private static IDocumentContainer DefaultPage(this IDocumentContainer document,
        ReportLogos logo,
        ReportFooters footer,
        string title,
        string? subtitle,
        bool landscape,
        Action<IContainer> contentHandler,
        byte[]? customLogo = null)
    {
        return document.Page(page =>
        {
            if (landscape)
                page.Size(PageSizes.A4.Landscape());
            else
            {
                page.Size(PageSizes.A4);
            }
            
            page.MarginTop(1.4f, Unit.Centimetre);
            page.MarginHorizontal(2.2f, Unit.Centimetre);
            page.MarginBottom(0.65f, Unit.Centimetre);

            page.DefaultTextStyle(TextStyles.DefaultStyle);

            page.Header()
                .Element(header => header.DefaultHeader(logo, title, subtitle, customLogo));

            page.Content()
                .Element(contentHandler);

            page.Footer()
                .Element(f => f.DefaultFooter(footer));
        });
    }
    
    public static IContainer DefaultHeader(this IContainer header, ReportLogos logo, string title, string? subtitle, byte[]? customLogo = null)
    {
        header.Height(80).Row(row =>
        {
            row.RelativeItem(1).Column(column =>
            {
                // A title with no subtitle gets 16 points of top padding instead of 14, so it sits
                // lower in the 80-point header. An empty or whitespace-only subtitle counts as
                // missing.
                column.Item().PaddingTop( string.IsNullOrWhiteSpace(subtitle) ? 16 : 14 ).Text(title).Style(TextStyles.H1Style);
                
                if (!string.IsNullOrWhiteSpace(subtitle))
                {
                    column.Item().Text(subtitle).Style(TextStyles.H2Style);
                }
            });
            
            // A caller-supplied logo wins over the logo value, and the embedded SVG is then never
            // loaded. The custom slot is 120 points wide instead of 60, which leaves room for
            // wider images.
            if (customLogo is not null)
            {
                row.ConstantItem(120).Height(60).AlignRight().Image(customLogo).FitArea();
            }
            else
            {
                row.ConstantItem(60).Height(60).Svg(SvgImage.FromText(EmbeddedRessourceLogoSvg(logo))).FitArea();
            }
        });

        return header;
    }

    public static IContainer DefaultFooter(this IContainer container, ReportFooters footer)
    {
        // Any value outside the three named footers, such as an out-of-range integer cast to the
        // enum, throws ArgumentOutOfRangeException while the page is being composed.
        var footerText = footer switch
        {
            ReportFooters.CompanyFooter => "Sample Acoustics AG · Sample Street 1 · 0000 Sampletown · Switzerland · sampleacoustics.example",
            ReportFooters.CloudFooter => "Created using Sample Cloud by Sample Acoustics AG · sampleacoustics.example",
            ReportFooters.SenseFooter => "Created using Sample Sense by Sample Acoustics AG · sampleacoustics.example",
            _ => throw new ArgumentOutOfRangeException(nameof(footer), footer, null)
        };
        
        container.Height(24).Row(row =>
        {
            row.RelativeItem(1).PaddingTop(8).Text(footerText).AlignCenter().Style(TextStyles.FooterStyle);
        });
        
        return container;
    }
    

    /// <summary>
    /// Returns the styled cell so callers can put any content inside it. The string overload below
    /// fills it with plain text.
    /// </summary>
    public static IContainer SimpleTableCell(this QuestPDF.Elements.Table.ITableCellContainer container)
    {
        return container
            .BorderHorizontal(1).BorderColor(Colors.Grey.Lighten3)
            .PaddingVertical(2);
    }

    public static void SimpleTableCell(this QuestPDF.Elements.Table.ITableCellContainer container, string content)
    {
        container.SimpleTableCell().Text(content);
    }

    private static string EmbeddedRessourceLogoSvg(ReportLogos logo)
    {
        var assembly = typeof(CommonElements).Assembly;
        var logoName = Enum.GetName(logo)!;
        // The resource name comes from the enum member name, so a member named Foo loads
        // "PelroLix.Reports.Logos.Foo.svg". A logo with no matching embedded resource throws
        // InvalidOperationException.
        using var stream = new StreamReader(assembly.GetManifestResourceStream($"PelroLix.Reports.Logos.{logoName}.svg") ?? throw new InvalidOperationException($"Unable to find logo: {logoName}"));
        return stream.ReadToEnd();
    }
}
