/*
 * Request carrying an instance's telemetry entries and an optional app version.
 */
using PelroLix;

namespace MelriNex.SenseGateway.Models;

public record UploadTelemetryRequest(Guid InstanceId, IEnumerable<TelemetryEntry> TelemetryEntries, string? AppVersion = null);
