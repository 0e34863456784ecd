/*
 * Immutable record describing one typed time span; records compare by value.
 */
namespace TorvaVia.WebApi;

public record ChartBlockDto(DateTimeOffset From, DateTimeOffset To, string Type);
