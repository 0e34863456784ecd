/*
 * Holds target and actual integration seconds plus A, C and Z weighted Leq and MaxF levels.
 */
namespace TorvaVia.Core;

public record LiveValueIntegration(
    int IntegrationSecondsTarget,
    double IntegrationSecondsReal,
    decimal LeqA,
    decimal LeqC,
    decimal LeqZ,
    decimal MaxFA,
    decimal MaxFC,
    decimal MaxFZ);
