/*
 * Positional records that carry one measurement day's peak values and its signature status to the
 * UI.
 */
using PelroLix;

namespace TorvaVia.WebApi;

public record DayValueDto(ValueWithLimitDto? ValueSpec, decimal Value, WarningStates WarningState, bool AllExcluded = false);

public record DaySummaryDto(
    DateOnly Day,
    List<DayValueDto> MaxValues,
    bool AllSignaturesOk,
    bool SignedWithInvalidCertificate);
