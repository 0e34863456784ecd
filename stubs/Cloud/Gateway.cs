// Stand-in for the sense gateway: the HTTP routes SenseGatewayClient calls (health, registration code,
// get-api-key, instance info and deletion, measurement meta, intervals, events, leveling statistics,
// telemetry), the live-value-hub SignalR hub, the confirmation link it hands out with a registration
// code (GET /register/{code}, confirming for the stand-in user and issuing the API key), and admin
// routes to read what it holds and to send a RemoteCommand to a connected instance. All in memory.
using System.Buffers.Text;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using MelriNex.SenseGateway.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using PelroLix;

namespace CloudStandIn;

public class PendingRegistration
{
    public required string Code { get; init; }
    public required string ApiKeyToken { get; init; }
    public required RegisterInstanceCodeRequest Request { get; init; }
    public required DateTimeOffset ValidTo { get; init; }
    public string? ApiKey { get; set; }
}

public class CloudInstance
{
    public required Guid Id { get; init; }
    public required string HostName { get; init; }
    public required SenseInstanceOsFamily OsFamily { get; init; }
    public required string OwnerUserId { get; init; }
    public required string OwnerDisplayName { get; init; }
    public required string ApiKey { get; init; }
    public DateTimeOffset RegisteredAt { get; init; }
    public StreamedLiveState? LiveState { get; set; }
    public DateTimeOffset? LiveStateAt { get; set; }
    public StreamedLiveValue? LiveValue { get; set; }
    public DateTimeOffset? LiveValueAt { get; set; }
}

public class CloudMeasurement
{
    public required Guid Id { get; init; }
    public required Guid InstanceId { get; init; }
    public SenseMeasurementCloudRelevantMetadata? Meta { get; set; }
    /// <summary>Set from the admin route: the measurement was deleted in the cloud, uploads get 410.</summary>
    public bool DeletedInCloud { get; set; }
    public Dictionary<Guid, Recording> Recordings { get; } = new();
    public SortedDictionary<DateTimeOffset, UploadedInterval> Intervals { get; } = new();
    public SortedDictionary<int, UploadedEvent> Events { get; } = new();
    public SortedDictionary<DateTimeOffset, LevelingStatistics> LevelingStats { get; } = new();
}

public class InstanceTelemetry
{
    public string? AppVersion { get; set; }
    public SortedDictionary<ulong, TelemetryEntry> Entries { get; } = new();
}

public record HubClient(Guid InstanceId, HubCallerContext Context, DateTimeOffset Since);

/// <summary>What the gateway holds; every access takes <see cref="Lock"/>.</summary>
public class GatewayState
{
    public readonly object Lock = new();
    public readonly Dictionary<string, PendingRegistration> Registrations = new();
    public readonly Dictionary<Guid, CloudInstance> Instances = new();
    public readonly Dictionary<Guid, CloudMeasurement> Measurements = new();
    public readonly Dictionary<Guid, InstanceTelemetry> Telemetry = new();
    public readonly Dictionary<string, HubClient> Connections = new();

    public CloudInstance? ByApiKey(string? apiKey) =>
        string.IsNullOrEmpty(apiKey) ? null : Instances.Values.FirstOrDefault(i => i.ApiKey == apiKey);

    /// <summary>Closes the hub connections of an instance whose key was replaced or deleted.</summary>
    public void AbortConnections(Guid instanceId)
    {
        foreach (var client in Connections.Values.Where(c => c.InstanceId == instanceId).ToList())
            client.Context.Abort();
    }
}

public record AdminCommand(string Command, JsonElement? Payload, string? PayloadJson, string? UserId, string? UserName);

public static class Gateway
{
    private const string ApiKeyHeader = "X-API-Key";
    private const int MaxIntervals = 480, MaxEvents = 40, MaxLevelingStats = 480;
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    public static string RandomToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The hub takes the same key as the HTTP routes (header X-Api-Key on negotiate and connect).</summary>
    public static void UseLiveValueHubApiKey(this WebApplication app) => app.Use(async (http, next) =>
    {
        if (http.Request.Path.StartsWithSegments("/live-value-hub"))
        {
            var state = http.RequestServices.GetRequiredService<GatewayState>();
            Guid? instanceId;
            lock (state.Lock) instanceId = state.ByApiKey(http.Request.Headers[ApiKeyHeader].ToString())?.Id;
            if (instanceId is null)
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await http.Response.WriteAsJsonAsync(new { error = "invalid-api-key" });
                return;
            }
            http.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, instanceId.Value.ToString())], "ApiKey"));
        }
        await next(http);
    });

    public static void MapGateway(this WebApplication app)
    {
        app.MapGet("/api/health", () => Results.Ok(new { status = "healthy" }));

        app.MapPost("/api/sense-instance/registration-code", (RegisterInstanceCodeRequest request, HttpRequest http, GatewayState state, IConfiguration config) =>
        {
            if (request.InstanceId == Guid.Empty || string.IsNullOrWhiteSpace(request.HostName))
                return Error(400, "invalid-request");
            var registration = new PendingRegistration
            {
                Code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
                ApiKeyToken = RandomToken(),
                Request = request,
                ValidTo = DateTimeOffset.UtcNow.AddMinutes(config.GetValue("Cloud:RegistrationMinutes", 15)),
            };
            lock (state.Lock) state.Registrations[registration.Code] = registration;
            return Results.Ok(new RegisterInstanceCodeResponse($"{http.Scheme}://{http.Host}/register/{registration.Code}", registration.ApiKeyToken, registration.ValidTo));
        });

        app.MapPost("/api/sense-instance/registration-code/get-api-key", ([FromBody] string token, GatewayState state) =>
        {
            lock (state.Lock)
            {
                var registration = state.Registrations.Values.FirstOrDefault(r => r.ApiKeyToken == token);
                if (registration is null || (registration.ApiKey is null && registration.ValidTo <= DateTimeOffset.UtcNow))
                    return new RegisterInstanceApiKeyResponse(false, false, null);
                return new RegisterInstanceApiKeyResponse(true, registration.ApiKey is not null, registration.ApiKey);
            }
        });

        // The confirmation link: the stand-in user confirms the registration and the key is issued.
        app.MapGet("/register/{code}", (string code, GatewayState state, StandInUser user) =>
        {
            lock (state.Lock)
            {
                if (!state.Registrations.TryGetValue(code, out var registration))
                    return Page(404, "Unknown registration code.");
                if (registration.ApiKey is null)
                {
                    if (registration.ValidTo <= DateTimeOffset.UtcNow)
                        return Page(410, "This registration code has expired.");
                    var request = registration.Request;
                    state.AbortConnections(request.InstanceId);
                    registration.ApiKey = RandomToken();
                    state.Instances[request.InstanceId] = new CloudInstance
                    {
                        Id = request.InstanceId,
                        HostName = request.HostName,
                        OsFamily = request.OsFamily,
                        OwnerUserId = user.Id,
                        OwnerDisplayName = user.DisplayName,
                        ApiKey = registration.ApiKey,
                        RegisteredAt = DateTimeOffset.UtcNow,
                    };
                }
                return Page(200, $"Instance {registration.Request.HostName} ({registration.Request.InstanceId}) is registered to {user.DisplayName}.");
            }
        });

        app.MapGet("/api/sense-instance/info", (HttpContext http, GatewayState state) =>
        {
            lock (state.Lock)
            {
                var instance = Caller(http, state);
                return instance is null
                    ? Error(401, "invalid-api-key")
                    : Results.Ok(new InstanceInfo(instance.Id, instance.HostName, instance.OwnerUserId, null, instance.OwnerDisplayName));
            }
        });

        app.MapDelete("/api/sense-instance/{instanceId:guid}", (Guid instanceId, HttpContext http, GatewayState state) =>
        {
            lock (state.Lock)
            {
                var instance = Caller(http, state);
                if (instance is null) return Error(401, "invalid-api-key");
                if (instance.Id != instanceId) return Error(403, "other-instance");
                state.Instances.Remove(instanceId);
                state.AbortConnections(instanceId);
                return Results.NoContent();
            }
        });

        app.MapPost("/api/measurement", (SenseMeasurementCloudRelevantMetadata meta, HttpContext http, GatewayState state) =>
        {
            lock (state.Lock)
            {
                var refusal = Measurement(http, state, meta.Id, out var measurement);
                if (refusal is not null) return refusal;

                var old = measurement.Meta;
                var metaResult = old is null ? SyncResult.Created
                    : Same(old with { Recordings = [] }, meta with { Recordings = [] }) ? SyncResult.Unchanged : SyncResult.Updated;
                var restructured = old is not null && (old.DayBoundary != meta.DayBoundary || old.IanaTimezone != meta.IanaTimezone);
                var recordingsResult = SyncResult.Unchanged;
                // The client also sends one recording at a time, so recordings are merged by id.
                foreach (var recording in meta.Recordings ?? [])
                {
                    if (!measurement.Recordings.TryGetValue(recording.Id, out var known))
                        recordingsResult = SyncResult.Created;
                    else if (!Same(known, recording) && recordingsResult == SyncResult.Unchanged)
                        recordingsResult = SyncResult.Updated;
                    measurement.Recordings[recording.Id] = recording;
                }
                var overviewRecalculated = restructured || recordingsResult != SyncResult.Unchanged
                    || (old is not null && (!Same(old.ValueProfile, meta.ValueProfile) || !Same(old.ExcludedRanges, meta.ExcludedRanges)));
                measurement.Meta = meta with { Recordings = measurement.Recordings.Values.OrderBy(r => r.From).ToList() };

                return Results.Ok(new SyncMeasurementResponse(metaResult, recordingsResult, restructured, overviewRecalculated,
                    measurement.Intervals.Count > 0 ? measurement.Intervals.Keys.Last() : null,
                    measurement.LevelingStats.Count > 0 ? measurement.LevelingStats.Keys.Last() : null,
                    measurement.Events.Count > 0 ? measurement.Events.Keys.Last() : null));
            }
        });

        app.MapPost("/api/measurement/{id:guid}/interval", (Guid id, [FromBody] UploadedInterval[] intervals, HttpContext http, GatewayState state) =>
            Upload(http, state, id, intervals, MaxIntervals, (m, i) => m.Intervals[i.IntervalTo] = i));

        app.MapPost("/api/measurement/{id:guid}/event", (Guid id, [FromBody] UploadedEvent[] events, HttpContext http, GatewayState state) =>
            Upload(http, state, id, events, MaxEvents, (m, e) => m.Events[e.MeasurementEventId] = e));

        app.MapPost("/api/measurement/{id:guid}/leveling-stats", (Guid id, [FromBody] LevelingStatistics[] stats, HttpContext http, GatewayState state) =>
            Upload(http, state, id, stats, MaxLevelingStats, (m, s) => m.LevelingStats[s.StatisticsTo] = s));

        app.MapPost("/api/telemetry", (UploadTelemetryRequest request, GatewayState state) =>
        {
            lock (state.Lock)
            {
                if (!state.Telemetry.TryGetValue(request.InstanceId, out var telemetry))
                    state.Telemetry[request.InstanceId] = telemetry = new InstanceTelemetry();
                telemetry.AppVersion = request.AppVersion ?? telemetry.AppVersion;
                foreach (var entry in request.TelemetryEntries ?? [])
                    telemetry.Entries[entry.Id] = entry;
            }
            return Results.NoContent();
        });

        app.MapHub<LiveValueHub>("/live-value-hub");

        MapAdmin(app);
    }

    private static void MapAdmin(WebApplication app)
    {
        app.MapGet("/admin/state", (GatewayState state, MaintenanceState maintenance) =>
        {
            lock (state.Lock)
            {
                return Results.Json(new
                {
                    registrations = state.Registrations.Values.Select(r => new { r.Code, r.Request.InstanceId, r.Request.HostName, r.ValidTo, confirmed = r.ApiKey is not null }),
                    instances = state.Instances.Values.Select(i => new
                    {
                        i.Id, i.HostName, i.OsFamily, i.OwnerUserId, i.OwnerDisplayName, i.RegisteredAt, i.ApiKey,
                        connections = state.Connections.Where(c => c.Value.InstanceId == i.Id).Select(c => c.Key),
                        i.LiveState, i.LiveStateAt, i.LiveValue, i.LiveValueAt,
                    }),
                    measurements = state.Measurements.Values.Select(m => new
                    {
                        m.Id, m.InstanceId, m.Meta?.Name, m.Meta?.CompletionDate, m.DeletedInCloud,
                        recordings = m.Recordings.Count,
                        intervals = m.Intervals.Count, latestIntervalTo = m.Intervals.Count > 0 ? m.Intervals.Keys.Last() : (DateTimeOffset?)null,
                        events = m.Events.Count, latestEventId = m.Events.Count > 0 ? m.Events.Keys.Last() : (int?)null,
                        levelingStats = m.LevelingStats.Count, latestLevelingStatsTo = m.LevelingStats.Count > 0 ? m.LevelingStats.Keys.Last() : (DateTimeOffset?)null,
                    }),
                    telemetry = state.Telemetry.Select(t => new { instanceId = t.Key, t.Value.AppVersion, entries = t.Value.Entries.Count }),
                    calibrations = maintenance.Calibrations(),
                }, Json);
            }
        });

        app.MapGet("/admin/measurements/{id:guid}", (Guid id, GatewayState state) =>
        {
            lock (state.Lock)
            {
                return state.Measurements.TryGetValue(id, out var m)
                    ? Results.Json(new { m.Id, m.InstanceId, m.DeletedInCloud, m.Meta, intervals = m.Intervals.Values, events = m.Events.Values, levelingStats = m.LevelingStats.Values }, Json)
                    : Error(404, "unknown-measurement");
            }
        });

        // The measurement is deleted in the cloud: its uploads are refused from now on (410).
        app.MapDelete("/admin/measurements/{id:guid}", (Guid id, GatewayState state) =>
        {
            lock (state.Lock)
            {
                if (!state.Measurements.TryGetValue(id, out var m)) return Error(404, "unknown-measurement");
                m.DeletedInCloud = true;
                return Results.NoContent();
            }
        });

        app.MapGet("/admin/telemetry", (GatewayState state) =>
        {
            lock (state.Lock)
                return Results.Json(state.Telemetry.Select(t => new { instanceId = t.Key, t.Value.AppVersion, entries = t.Value.Entries.Values }), Json);
        });

        // Sends a remote command to the instance's newest hub connection and answers its result.
        app.MapPost("/admin/instances/{id:guid}/command", async (Guid id, AdminCommand body, GatewayState state, IHubContext<LiveValueHub> hub, StandInUser user) =>
        {
            string? connectionId;
            lock (state.Lock)
                connectionId = state.Connections.Where(c => c.Value.InstanceId == id).OrderByDescending(c => c.Value.Since).Select(c => c.Key).FirstOrDefault();
            if (connectionId is null) return Error(404, "instance-not-connected");

            var request = new RemoteCommandRequest(Guid.NewGuid(), body.Command,
                new RemoteCommandInitiator(body.UserId ?? user.Id, body.UserName ?? user.DisplayName),
                body.PayloadJson ?? body.Payload?.GetRawText() ?? "{}");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            try
            {
                var result = await hub.Clients.Client(connectionId).InvokeAsync<RemoteCommandResult>(RemoteControl.HubMethod, request, timeout.Token);
                return Results.Json(result, Json);
            }
            catch (OperationCanceledException)
            {
                return Error(504, "no-result");
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = "invoke-failed", message = ex.Message }, Json, statusCode: 502);
            }
        });
    }

    private static CloudInstance? Caller(HttpContext http, GatewayState state) =>
        state.ByApiKey(http.Request.Headers[ApiKeyHeader].ToString());

    /// <summary>
    /// The measurement of the calling instance (made on first sight, since a completed measurement's
    /// data arrives before its meta), or the refusal: 401 bad key, 403 another instance's, 410 deleted.
    /// </summary>
    private static IResult? Measurement(HttpContext http, GatewayState state, Guid id, out CloudMeasurement measurement)
    {
        measurement = null!;
        var instance = Caller(http, state);
        if (instance is null) return Error(401, "invalid-api-key");
        if (!state.Measurements.TryGetValue(id, out measurement!))
            state.Measurements[id] = measurement = new CloudMeasurement { Id = id, InstanceId = instance.Id };
        if (measurement.InstanceId != instance.Id) return Error(403, "measurement-of-other-instance");
        if (measurement.DeletedInCloud) return Error(410, "measurement-deleted");
        return null;
    }

    /// <summary>Stores a chunk, de-duplicated by its key (interval end, event id, statistics end).</summary>
    private static IResult Upload<T>(HttpContext http, GatewayState state, Guid id, T[]? items, int max, Action<CloudMeasurement, T> store)
    {
        if (items is null || items.Length > max) return Error(400, "invalid-chunk");
        lock (state.Lock)
        {
            var refusal = Measurement(http, state, id, out var measurement);
            if (refusal is not null) return refusal;
            foreach (var item in items) store(measurement, item);
            return Results.NoContent();
        }
    }

    private static bool Same<T>(T a, T b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json);

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    private static IResult Page(int status, string text) =>
        Results.Content($"<!DOCTYPE html><html><head><title>Registration</title></head><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>", "text/html", statusCode: status);
}

/// <summary>The live-value-hub: keeps the last LiveState and LiveValue per instance; RemoteCommand goes the other way.</summary>
public class LiveValueHub(GatewayState state) : Hub
{
    private Guid InstanceId => Guid.Parse(Context.User!.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public override Task OnConnectedAsync()
    {
        lock (state.Lock) state.Connections[Context.ConnectionId] = new HubClient(InstanceId, Context, DateTimeOffset.UtcNow);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state.Lock) state.Connections.Remove(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public void LiveState(StreamedLiveState liveState)
    {
        lock (state.Lock)
        {
            if (!state.Instances.TryGetValue(InstanceId, out var instance)) return;
            instance.LiveState = liveState;
            instance.LiveStateAt = DateTimeOffset.UtcNow;
        }
    }

    public void LiveValue(StreamedLiveValue liveValue)
    {
        lock (state.Lock)
        {
            if (!state.Instances.TryGetValue(InstanceId, out var instance)) return;
            instance.LiveValue = liveValue;
            instance.LiveValueAt = DateTimeOffset.UtcNow;
        }
    }
}
