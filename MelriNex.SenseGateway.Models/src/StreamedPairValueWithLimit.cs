/*
 * Immutable record pairing a decimal Value with its ValueWithLimit spec.
 */
namespace MelriNex.SenseGateway.Models;

public record StreamedPairValueWithLimit(
    ValueWithLimit ValueSpec,
    decimal Value
);
