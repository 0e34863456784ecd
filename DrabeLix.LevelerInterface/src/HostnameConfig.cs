/*
 * Immutable record pairing the effective hostname with the configured one.
 */
namespace DrabeLix.LevelerInterface;

public record HostnameConfig(
    string Effective,
    string Configured);
