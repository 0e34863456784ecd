/*
 * Immutable records for one day's measurement results: peak and latest values with their limit
 * specs and warning states, the signature verification outcome, and dB offsets for the A, C and Z
 * weightings.
 */
namespace PelroLix;

public record ValueWithLimitAndResult(ValueWithLimit ValueSpecWithLimit, decimal Value, WarningStates WarningState,bool AllExcluded=false);
public record MeasurementDaySummary(DateOnly Day, List<ValueWithLimitAndResult> MaxValues, List<ValueWithLimitAndResult> LatestValues, DateTimeOffset? LatestValuesIntervalTo, SignatureVerificationInfo SignatureVerificationInfo, int TotalSecondsIntegrated=0);
public record SignatureVerificationInfo(bool AllSignaturesOk, bool SignedWithInvalidCertificate);
public record Offsets(decimal DbA, decimal DbC, decimal DbZ);
