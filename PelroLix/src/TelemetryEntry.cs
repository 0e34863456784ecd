/*
 * Telemetry entries pair a sequence number with a timestamped payload, and startup payloads also
 * carry the app start count and machine, OS and user details.
 */
using System.Text.Json.Serialization;

namespace PelroLix;

/// <param name="Id">Sequence number ID (incrementing counter)</param>
public record TelemetryEntry(ulong Id, TelemetryPayload Payload);

/// <summary>
/// Each string here is written into the JSON and picks the derived payload type when it is read
/// back.
/// </summary>
[JsonDerivedType(typeof(TelemetryPayload), "base")]
[JsonDerivedType(typeof(TelemetryStartup), "startup")]
[JsonDerivedType(typeof(TelemetryLog), "log")]
[JsonDerivedType(typeof(TelemetryCountMetric), "countMetric")]
public record TelemetryPayload(DateTimeOffset Timestamp);

public record TelemetryStartup(DateTimeOffset Timestamp, int AppStartCount, string MachineName, SenseInstanceOsFamily OSFamily, string OSVersion, string UserName) :TelemetryPayload(Timestamp);
