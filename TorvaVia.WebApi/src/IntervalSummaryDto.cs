/*
 * Record summarising one interval; equality compares the StateFlags list by reference, not by
 * contents.
 */
namespace TorvaVia.WebApi;

public record IntervalSummaryDto(
    DateTimeOffset  IntervalTo,
    int             SecondsIntegrated,
    List<string>    StateFlags);
