/*
 * Builds a day report for one measurement as a PDF document. The first, landscape page always
 * holds the day chart and three info blocks. A portrait deviations page follows only when the
 * caller asks for it and the measurement has a value profile. A portrait events page follows when
 * there are events or excluded ranges that overlap the day. The excluded ranges are worked out
 * once by DayRangesOf and then shared by the chart and the events page through the cached
 * DayRanges property.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;


namespace PelroLix.Reports
{

    public class MeasurementDayReport : FenledexBaseReport
    {
        private readonly IStringLocalizer _loc;
        private readonly ReportLogos _logo;
        private readonly ReportFooters _footer;
        private readonly MeasurementDayReportData _data;
        private readonly bool _includeDeviationsPage;

        /// <summary>
        /// The day is formatted with the short date pattern of the current culture.
        /// </summary>
        public override string DocumentTitle => $"{_data.Measurement.Name} - {_data.Day:d}";
        public override string DocumentSubject => (string)_loc["Measurement Day Report {0}, {1}", _data.Measurement.Name, _data.Day];


        public MeasurementDayReport(IStringLocalizer loc, ReportLogos logo, ReportFooters footer, MeasurementDayReportData data, bool includeDeviationsPage)
        {
            _loc = loc;
            _logo = logo;
            _footer = footer;
            _data = data;
            _includeDeviationsPage = includeDeviationsPage;
        }

        public override void Compose(IDocumentContainer container)
        {
            CommonElements.DefaultLandscapePage(container,
                _logo,
                _footer,
                !string.IsNullOrWhiteSpace(_data.JobName) ? _data.JobName + " - " + _data.Measurement.Name : _data.Measurement.Name,
                _loc["{0} - Day Overview", _data.Day],
                page =>
                {
                    page.Column(col =>
                    {
                        col.Spacing(20);

                        col.Item().Height(290).PaddingLeft(-34).ChartImage(plot =>
                        {
                            MeasurementCharts.RenderDayOverviewChart(plot, _data.Values, DayRanges);
                        });

                        col.Item().Row(row =>
                        {
                            row.Spacing(16);

                            row.ConstantItem(180).Component(new SensorInfoBlock(_loc, _data.Measurement, _data.Day));
                            row.ConstantItem(260).Component(new OffsetsInfoBlock(_loc, _data.Measurement, _data.Intervals, _data.Day));
                            row.ConstantItem(240).Component(new ValueProfileWithLimitsSummaryBlock(_loc, _data.Measurement, _data.Values));
                        });

                    });
                },
                customLogo: _data.OrganizationLogo);



            // ValueProfile is checked for null here because the loop below iterates its Values.
            if (_includeDeviationsPage && _data.Measurement.ValueProfile != null)
            {
                CommonElements.DefaultPortraitPage(container,
                    _logo,
                    _footer,
                    !string.IsNullOrWhiteSpace(_data.JobName) ? _data.JobName + " - " + _data.Measurement.Name : _data.Measurement.Name,
                    _loc["{0} - Deviations", _data.Day],
                    page =>
                    {
                        page.Column(col =>
                        {
                            col.Spacing(20);

                            foreach (var predicate in _data.Measurement.ValueProfile.Values)
                            {
                                // Single requires exactly one series per profile value; a missing
                                // or duplicated ValueSpec makes it throw and aborts the whole
                                // composition.
                                var series = _data.Values.Single(v => v.ValueSpec.ValueSpec == predicate.ValueSpec);

                                col.Item().Component(new ValueDeviationsBlock(_loc, predicate, series, _data.Day, _data.Measurement.DayBoundary));
                            }

                        });
                    },
                    customLogo: _data.OrganizationLogo);
            }

            // A day with no events still gets this page when excluded ranges overlap it, and
            // EventsBlock is then rendered with an empty sequence.
            if (_data.Events.Any() || DayRanges.Count > 0)
            {
                CommonElements.DefaultPortraitPage(container,
                    _logo,
                    _footer,
                    !string.IsNullOrWhiteSpace(_data.JobName) ? _data.JobName + " - " + _data.Measurement.Name : _data.Measurement.Name,
                    _loc["{0} - Events", _data.Day],
                    page =>
                    {
                        page.Column(col =>
                        {
                            col.Spacing(20);

                            if (DayRanges.Count > 0)
                                col.Item().Component(new ExcludedRangesBlock(_loc, DayRanges));

                            col.Item().Component(new EventsBlock(_loc, _data.Events));
                        });
                    },
                    customLogo: _data.OrganizationLogo);
            }
        }

        /// <summary>
        /// Caches the result of DayRangesOf for this instance. Compose can read DayRanges up to
        /// three times, and only the first read computes it.
        /// </summary>
        IReadOnlyList<ExcludedRange>? _dayRanges;

        IReadOnlyList<ExcludedRange> DayRanges => _dayRanges ?? (_dayRanges = DayRangesOf(_data));

        /// <summary>
        /// Returns the excluded ranges that overlap the measuring day, shifted to the data's UTC
        /// offset and sorted by start.
        /// </summary>
        internal static List<ExcludedRange> DayRangesOf(MeasurementDayReportData data)
        {
            // The offset is taken from the first value point, or from the first interval's end if
            // there are no points. When both are empty it is null, and ranges keep their own
            // offsets.
            var offset = data.Values.SelectMany(v => v.Values).Select(p => (TimeSpan?)p.Dt.Offset).FirstOrDefault()
                ?? data.Intervals.Select(i => (TimeSpan?)i.IntervalTo.Offset).FirstOrDefault();

            // The measuring day runs from DayBoundary on Day up to DayBoundary on the next day.
            // For example, with a boundary of 06:00 the day spans 06:00 to 06:00 the following
            // morning.
            var from = data.Day.ToDateTime(data.Measurement.DayBoundary);
            var to = data.Day.AddDays(1).ToDateTime(data.Measurement.DayBoundary);

            // The overlap test compares wall-clock DateTime values with strict inequalities. With
            // a 06:00 boundary, a range from 05:00 to 06:00 is dropped and a range from 05:00 to
            // 06:30 is kept. Sorting by From orders by absolute instant.
            return data.Measurement.ExcludedRanges
                .Select(r => offset is { } ? r with { From = r.From.ToOffset(offset.Value), To = r.To.ToOffset(offset.Value) } : r)
                .Where(r => r.To.DateTime > from && r.From.DateTime < to)
                .OrderBy(r => r.From)
                .ToList();
        }
    }

}
