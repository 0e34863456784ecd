/*
 * Renders every picture of a measurement into a portrait PDF section, headed by a metadata table
 * with the sensor info block beside it. Pictures appear oldest first, each as a fixed-height image
 * with its timestamp and an optional caption. Metadata rows with blank values are left out.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PelroLix.Reports
{
    /// <summary>A picture (JPEG) shown in a pictures report.</summary>
    public record ReportPicture(DateTimeOffset TakenAt, string? Caption, byte[] Jpeg);

    /// <summary>All pictures recorded for a measurement.</summary>
    public record MeasurementPicturesReportData(
        ICoreMeasurement Measurement,
        string? JobName,
        string? OwnerName,
        string? Location,
        string? TimeZone,
        DateOnly? FirstDay,
        DateOnly? LastDay,
        List<ReportPicture> Pictures,
        byte[]? OrganizationLogo = null);

    public class MeasurementPicturesReport : FenledexBaseReport
    {
        /// <summary>
        /// Height in points of the box that each image is scaled into; FitArea keeps the aspect
        /// ratio within this box.
        /// </summary>
        private const float PictureHeight = 250;

        private readonly IStringLocalizer _loc;
        private readonly ReportLogos _logo;
        private readonly ReportFooters _footer;
        private readonly MeasurementPicturesReportData _data;

        public override string DocumentTitle => $"{_data.Measurement.Name} - {_loc["Pictures"]}";
        public override string DocumentSubject => (string)_loc["Pictures of {0}", _data.Measurement.Name];


        public MeasurementPicturesReport(IStringLocalizer loc, ReportLogos logo, ReportFooters footer, MeasurementPicturesReportData data)
        {
            _loc = loc;
            _logo = logo;
            _footer = footer;
            _data = data;
        }

        public override void Compose(IDocumentContainer container)
        {
            CommonElements.DefaultPortraitPage(container,
                _logo,
                _footer,
                !string.IsNullOrWhiteSpace(_data.JobName) ? _data.JobName + " - " + _data.Measurement.Name : _data.Measurement.Name,
                _loc["Pictures"],
                page =>
                {
                    page.Column(col =>
                    {
                        col.Spacing(18);

                        col.Item().Row(row =>
                        {
                            row.Spacing(16);
                            row.RelativeItem().Element(ComposeMetadata);
                            row.ConstantItem(180).Component(new SensorInfoBlock(_loc, _data.Measurement));
                        });

                        // With no pictures this text stands alone, because the loop below adds
                        // nothing.
                        if (_data.Pictures.Count == 0)
                            col.Item().Text(_loc["No pictures"]);

                        // OrderBy is stable, so pictures with equal TakenAt keep their list order.
                        foreach (var picture in _data.Pictures.OrderBy(p => p.TakenAt))
                        {
                            // ShowEntire keeps an image and its caption together, moving both to
                            // the next page when they do not fit in the space left.
                            col.Item().ShowEntire().Column(p =>
                            {
                                p.Spacing(4);
                                p.Item().Height(PictureHeight).AlignCenter().Image(picture.Jpeg).FitArea();
                                p.Item().Text(text =>
                                {
                                    // The "g" format uses the current culture's short date and
                                    // short time.
                                    text.Span(picture.TakenAt.ToString("g")).Style(TextStyles.H3Style);

                                    if (!string.IsNullOrWhiteSpace(picture.Caption))
                                        text.Span("  " + picture.Caption);
                                });
                            });
                        }
                    });
                },
                customLogo: _data.OrganizationLogo);
        }

        private void ComposeMetadata(IContainer container)
        {
            container.Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(90);
                    c.RelativeColumn();
                });

                // Skips the row when the value is null, empty or whitespace. This is why the
                // null-forgiven optional fields below simply produce no row.
                static void Row(string label, string value, ref TableDescriptor table)
                {
                    if (string.IsNullOrWhiteSpace(value))
                        return;

                    table.Cell().PaddingBottom(3).Text(label).Style(TextStyles.H3Style);
                    table.Cell().PaddingBottom(3).Text(value);
                }

                Row(_loc["Job"], _data.JobName!, ref table);
                Row(_loc["Measurement"], _data.Measurement.Name, ref table);
                Row(_loc["Owner"], _data.OwnerName!, ref table);
                Row(_loc["Location"], _data.Location!, ref table);
                Row(_loc["Time zone"], _data.TimeZone!, ref table);
                // A null FirstDay passes null and omits the row. A LastDay that is missing or
                // equal to FirstDay gives a single date; otherwise both dates are joined by an en
                // dash.
                Row(_loc["Period"], _data.FirstDay is { } f
                    ? (_data.LastDay is { } l && l != f ? $"{f:d} – {l:d}" : $"{f:d}")
                    : null!, ref table);
                // The count string is never blank, so this row always appears, including "0" when
                // the list is empty.
                Row(_loc["Pictures"], _data.Pictures.Count.ToString(), ref table);
            });
        }
    }
}
