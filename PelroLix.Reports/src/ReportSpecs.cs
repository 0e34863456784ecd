/*
 * Two enumerations that list the logo and footer choices for a report.
 */
namespace PelroLix.Reports;

public enum ReportLogos
{
    MelriNex,
    TorvaVia,
    DrabeLix
}
public enum ReportFooters
{
    CloudFooter,
    SenseFooter,
    CompanyFooter
}
