using PelroLix;

namespace TorvaVia.Core.Store.MeasurementDaySummaries;

internal record FileSystemMeasurementDaySummaryV1(
    DateOnly Day,
    List<FileSystemValueWithLimitAndResultV1> ValuesWithLimitAndResult,
    FileSystemSignatureVerificationInfo SignatureVerificationInfo
) : FileSystemItem
{
    public override int Version { get; init; } = 1;

    public static FileSystemMeasurementDaySummaryV1 FromDomain(MeasurementDaySummary domain)
    {
        List<FileSystemValueWithLimitAndResultV1>? v1 = domain.MaxValues?.Select(v => FileSystemValueWithLimitAndResultV1.FromDomain(v)).ToList();
        if (v1 == null)
            v1 = new List<FileSystemValueWithLimitAndResultV1>();

        return new FileSystemMeasurementDaySummaryV1(
            domain.Day, v1, FileSystemSignatureVerificationInfo.FromDomain(domain.SignatureVerificationInfo));
    }

    public MeasurementDaySummary ToDomain()
    {
        // Only the day, values and signature info are persisted, so the remaining constructor
        // arguments are filled with null, null and 0.
        return new MeasurementDaySummary(Day, 
            ValuesWithLimitAndResult.Select(v => v.ToDomain()).ToList(), null, null,
            SignatureVerificationInfo.ToDomain(), 0);
    }
    
}
