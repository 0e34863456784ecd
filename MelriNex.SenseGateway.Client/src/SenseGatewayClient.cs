/*
 * Implements the gateway calls over HTTP and SignalR. Each HTTP method takes a fresh named
 * HttpClient from the factory, with the base address and timeout set at registration, sends one
 * request and disposes it. Authenticated calls put the API key in that short-lived client's
 * default headers, so keys never carry over between calls. Failures surface as exceptions, except
 * in IsReachable, which turns network errors and timeouts into false.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using MelriNex.SenseGateway.Models;
using PelroLix;
using System.Net.Http.Json;

namespace MelriNex.SenseGateway.Client;

public class SenseGatewayClient : ISenseGatewayClient
{
    public Uri BaseUri => _options.BaseUri;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly SenseGatewayClientOptions _options;

    public SenseGatewayClient(IHttpClientFactory httpClientFactory, IOptions<SenseGatewayClientOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
    }

    /// <summary>
    /// Builds the connection without starting it; callers must call StartAsync. The API key travels
    /// as a header on the hub's requests, and automatic reconnect follows SignalR's default retry
    /// schedule.
    /// </summary>
    public LiveValueHubConnection BuildHubConnection(string apiKey)
    {
        var connectionBuilder = new HubConnectionBuilder()
            .WithUrl(_options.SignalRHubUri, options =>
            {
                options.Headers.Add("X-Api-Key", apiKey);

            })
            .WithAutomaticReconnect();
        return new LiveValueHubConnection(connectionBuilder.Build());
    }

    /// <summary>
    /// The 5-second token limits the health check even when the configured Timeout is longer.
    /// Cancellation from either limit is an OperationCanceledException and, like a network failure,
    /// gives false; a non-2xx status also returns false without throwing.
    /// </summary>
    public async Task<bool> IsReachable()
    {
        using var client = GetClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var result = await client.GetAsync("api/health", timeout.Token);
            return result.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public async Task UnregisterInstance(Guid instanceId, string apiKey)
    {
        using var client = GetClient();
        AddApiKeyHeader(client, apiKey);


        var unregisterResponse = await client.DeleteAsync($"api/sense-instance/{instanceId}");
        unregisterResponse.EnsureSuccessStatusCode();
    }

    public async Task<InstanceInfo> GetInstanceInfo(string apiKey)
    {
        using var client = GetClient();
        AddApiKeyHeader(client, apiKey);
        var response = await client.GetFromJsonAsync<InstanceInfo>("api/sense-instance/info");
        return response ?? throw new InvalidOperationException("Invalid response from instance info call");
    }

    public async Task<SyncMeasurementResponse> SyncMeasurementMeta(string apiKey, SenseMeasurementCloudRelevantMetadata request)
    {
        using var client = GetClient();
        AddApiKeyHeader(client, apiKey);
        return await client.PostAsJsonAsync<SenseMeasurementCloudRelevantMetadata, SyncMeasurementResponse>("api/measurement", request);
    }
    public async Task UploadIntervals(string apiKey, IEnumerable<UploadedInterval> request, Guid measurementId)
    {
        using var client = GetClient();
        AddApiKeyHeader(client, apiKey);
        // With one type argument this resolves to the System.Net.Http.Json overload, which returns
        // the raw response, because the two-type helper cannot infer TResponse. The status is
        // therefore checked explicitly.
        var response = await client.PostAsJsonAsync($"api/measurement/{measurementId}/interval", request);
        response.EnsureSuccessStatusCode();
    }

    public async Task UploadEvents(string apiKey, IEnumerable<UploadedEvent> request, Guid measurementId)
    {
        using var client = GetClient();
        AddApiKeyHeader(client, apiKey);
        var response = await client.PostAsJsonAsync($"api/measurement/{measurementId}/event", request);
        response.EnsureSuccessStatusCode();
    }

    public async Task UploadLevelingStats(string apiKey, LevelingStatistics[] statsChunk, Guid measurementId)
    {
        using var client = GetClient();
        AddApiKeyHeader(client, apiKey);
        var response = await client.PostAsJsonAsync($"api/measurement/{measurementId}/leveling-stats", statsChunk);
        response.EnsureSuccessStatusCode();
    }

    public async Task UploadTelemetry(Guid instanceId, IEnumerable<TelemetryEntry> entries, string? appVersion = null)
    {
        // No API key header is sent; the instance is identified only by the id in the body.
        using var client = GetClient();
        var response = await client.PostAsJsonAsync(
            "api/telemetry",
            new UploadTelemetryRequest(instanceId, entries, appVersion));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The name must equal the one used in AddSenseGatewayClient; otherwise the factory returns a
    /// client with no base address, and relative paths such as api/health cannot be sent.
    /// </summary>
    private HttpClient GetClient()
    {
        return _httpClientFactory.CreateClient(nameof(SenseGatewayClient));
    }

    /// <summary>
    /// Default headers apply to every request sent by that client. Because each client is fresh,
    /// one call per method is enough.
    /// </summary>
    private static void AddApiKeyHeader(HttpClient client, string apiKey)
    {
        client.DefaultRequestHeaders.Add("X-API-Key", apiKey);
    }

    public async Task<RegisterInstanceCodeResponse> GetRegistrationCode(Guid instanceId, string hostName, SenseInstanceOsFamily osFamily)
    {
        using var client = GetClient();
        // Unauthenticated: the instance id, host name and OS family are sent to obtain a
        // registration code.
        return await client.PostAsJsonAsync<RegisterInstanceCodeRequest, RegisterInstanceCodeResponse>("api/sense-instance/registration-code", new RegisterInstanceCodeRequest(hostName, instanceId, osFamily))
            ?? throw new InvalidOperationException("Invalid response from api call");
    }

    public async Task<RegisterInstanceApiKeyResponse> GetRegistrationApiKey(string getApiKeyToken)
    {
        using var client = GetClient();
        // The token is serialized as a bare JSON string body, not as an object.
        return await client.PostAsJsonAsync<string, RegisterInstanceApiKeyResponse>("api/sense-instance/registration-code/get-api-key", getApiKeyToken)
            ?? throw new InvalidOperationException("Invalid response from api call");
    }
}
