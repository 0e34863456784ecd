/*
 * Immutable record of one interval ending at IntervalTo: A/C/Z Leq and MaxF levels, two spectra,
 * state flags and signature-block fields.
 */
namespace MelriNex.SenseGateway.Models;

public record StreamedInterval(
    DateTimeOffset IntervalTo,
    int SecondsIntegrated,
    StateFlags State,
    decimal LeqA,
    decimal LeqC,
    decimal LeqZ,
    decimal MaxFA,
    decimal MaxFC,
    decimal MaxFZ,
    decimal[] LeqSpectrum,
    decimal[] MaxFSpectrum,
    int SignatureBlockNumber,
    int IntervalsInSignature,
    string SignatureBase64
);
