/*
 * Describes what a sense instance does against the gateway: reachability checks, registration
 * through a code and a token, instance info and removal, and measurement metadata sync. It also
 * covers bulk uploads of intervals, events, leveling statistics and telemetry, plus a live-value
 * hub connection. Most calls take an API key; registration, telemetry and the reachability check
 * do not.
 */
using MelriNex.SenseGateway.Models;
using PelroLix;

namespace MelriNex.SenseGateway.Client;

public interface ISenseGatewayClient
{
    Uri BaseUri { get; }

    Task<bool> IsReachable();
    LiveValueHubConnection BuildHubConnection(string apiKey);
    Task<InstanceInfo> GetInstanceInfo(string apiKey);
    Task UnregisterInstance(Guid instanceId, string apiKey);
    Task<RegisterInstanceCodeResponse> GetRegistrationCode(Guid instanceId, string hostName, SenseInstanceOsFamily osFamily);
    Task<RegisterInstanceApiKeyResponse> GetRegistrationApiKey(string getApiKeyToken);
    Task<SyncMeasurementResponse> SyncMeasurementMeta(string apiKey, SenseMeasurementCloudRelevantMetadata request);
    Task UploadIntervals(string apiKey, IEnumerable<UploadedInterval> request, Guid measurementId);
    Task UploadEvents(string apiKey, IEnumerable<UploadedEvent> request, Guid measurementId);
    Task UploadTelemetry(Guid instanceId, IEnumerable<TelemetryEntry> entries, string? appVersion = null);
    Task UploadLevelingStats(string apiKey, LevelingStatistics[] statsChunk, Guid measurementId);
}
