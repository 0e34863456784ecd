/*
 * Record reporting one block's time span, interval count and two independent signature-check
 * flags.
 */
namespace TorvaVia.WebApi;

public record VerificationBlockDto(
    DateTimeOffset BlockFrom,
    DateTimeOffset BlockTo,
    int            IntervalsInBlock,
    bool           SignatureOk,
    bool           SignedWithExpiredCertificate);
