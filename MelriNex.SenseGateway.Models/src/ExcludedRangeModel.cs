/*
 * Positional record holding an identified time span from From to To, with an optional comment.
 */
namespace MelriNex.SenseGateway.Models;

public record ExcludedRangeModel(
    Guid Id,
    DateTimeOffset From,
    DateTimeOffset To,
    string? Comment);
