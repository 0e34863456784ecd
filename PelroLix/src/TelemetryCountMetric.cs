/*
 * A named integer count stamped with a time, passing Timestamp to TelemetryPayload.
 */
namespace PelroLix;

public record TelemetryCountMetric(DateTimeOffset Timestamp, string Name, int Value)
  : TelemetryPayload(Timestamp);
