using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PelroLix.Reports;

/// <summary>
/// Lists the "not counted" ranges: one line per range with the time span and comment.
/// </summary>
public class ExcludedRangesBlock(IStringLocalizer loc, IReadOnlyList<ExcludedRange> ranges) : IComponent {
    public void Compose(IContainer container) {
        container.Column(col => {
            col.Spacing(6);
            // The heading and note are looked up by their English text as keys in the localizer.
            col.Item().Text(loc["Not counted"].Value).Style(TextStyles.H3Style);
            col.Item().Text(loc["Not included in maxima, ratings and deviations."].Value);
            foreach (ExcludedRange range in ranges) {
                col.Item().Row(row => {
                    row.Spacing(8);
                    // Same day: the end time needs no date
                    row.ConstantItem(140).Text($"{range.From:t} – {(range.From.Date == range.To.Date ? range.To.ToString("t") : range.To.ToString("g"))}");
                    // A null comment shows as an empty cell so the time column stays aligned.
                    row.RelativeItem().Text(range.Comment ?? "");
                });
            }
        });
    }
}
