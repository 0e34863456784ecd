/*
 * Converts a day summary between the domain MeasurementDaySummary and its file-storage record,
 * mapping each max and latest value and the signature info through their own record types in both
 * directions.
 */
using PelroLix;

namespace TorvaVia.Core.Store.MeasurementDaySummaries;

internal record FileSystemMeasurementDaySummary(
    DateOnly Day,
    List<FileSystemValueWithLimitAndResult> MaxValues,
    List<FileSystemValueWithLimitAndResult> LatestValues,
    DateTimeOffset? LatestValuesIntervalTo,
    FileSystemSignatureVerificationInfo SignatureVerificationInfo
) : FileSystemItem
{
    /// <summary>
    /// New records, including those from FromDomain, take the current version unless an initializer
    /// sets another.
    /// </summary>
    public override int Version { get; init; } = Constants.CurrentMeasurementDaySummaryVersion;

    public static FileSystemMeasurementDaySummary FromDomain(MeasurementDaySummary domain)
    {
        return new FileSystemMeasurementDaySummary(
            domain.Day,
            domain.MaxValues?.Select(v => FileSystemValueWithLimitAndResult.FromDomain(v)).ToList() ?? [],
            domain.LatestValues?.Select(v => FileSystemValueWithLimitAndResult.FromDomain(v)).ToList() ?? [],
            domain.LatestValuesIntervalTo,
            FileSystemSignatureVerificationInfo.FromDomain(domain.SignatureVerificationInfo)
        );
    }

    public MeasurementDaySummary ToDomain()
    {
        return new MeasurementDaySummary(
            this.Day,
            this.MaxValues.Select(v => v.ToDomain()).ToList(),
            this.LatestValues?.Select(v => v.ToDomain()).ToList(),
            this.LatestValuesIntervalTo,
            this.SignatureVerificationInfo.ToDomain()
        );
    }
}
