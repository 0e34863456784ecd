/*
 * Positional records carrying sensor event payloads: live readings with integrations and spectra,
 * recorded intervals, and signature failures.
 */
namespace TorvaVia.WebApi
{
    /// <summary>
    /// Record equality compares Integrations and both spectrum arrays by reference, so two readings
    /// with identical contents still compare unequal.
    /// </summary>
    public record LiveValueDto(
        DateTimeOffset TickDt,
        int RecordingDurationSeconds,

        decimal LeqA,
        decimal LeqC,
        decimal LeqZ,

        decimal MaxFA,
        decimal MaxFC,
        decimal MaxFZ,

        bool Clip,
        bool Low,
        List<LiveValueIntegrationDto> Integrations,
        decimal[] LeqSpectrum,
        decimal[] MaxFSpectrum);

    public record LiveValueIntegrationDto(
        int TargetSeconds,
        double RealSeconds,
        decimal LeqA,
        decimal LeqC,
        decimal LeqZ,
        decimal MaxFA,
        decimal MaxFC,
        decimal MaxFZ);

    /// <summary>
    /// MeasurementId is nullable, so an interval can be reported without a measurement.
    /// </summary>
    public record IntervalRecordedDto(
        Guid? MeasurementId,
        DateTimeOffset IntervalTo,
        int SecondsIntegrated);

    public record SignatureFailureDto(bool SignedWithExpiredCertificate);
}
