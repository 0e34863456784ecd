/*
 * Base class for QuestPDF reports: subclasses supply title, subject and page content through
 * Compose. The base turns these into document metadata with default settings, and
 * WriteReportToStream renders the whole PDF into the given stream.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
namespace PelroLix.Reports;

public abstract class FenledexBaseReport : IDocument
{
    public abstract string DocumentTitle { get; }
    public abstract string DocumentSubject { get; }

    public virtual string DocumentAuthor => "Northwind Acoustics Ltd";

    public abstract void Compose(IDocumentContainer container);

    /// <summary>
    /// Runs once before first use of any report type, so the library license and fonts are set
    /// before rendering.
    /// </summary>
    static FenledexBaseReport()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
        FontLoader.LoadFonts();
    }

    public DocumentMetadata GetMetadata()
    {
        return new DocumentMetadata()
        {
            Title = DocumentTitle,
            Author = DocumentAuthor,
            Subject = DocumentSubject
        };
    }

    public DocumentSettings GetSettings()
    {
        return DocumentSettings.Default;
    }

    public void WriteReportToStream(Stream destinationStream)
    {
        this.GeneratePdf(destinationStream);
    }
}
