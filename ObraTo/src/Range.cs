/*
 * Immutable pair of timestamps marking where a contiguous range starts and ends.
 */
namespace ObraTo;

public record Range(DateTimeOffset From, DateTimeOffset To);
