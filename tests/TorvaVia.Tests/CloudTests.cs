using System.Net;
using System.Net.Http.Json;
using CloudStandIn;
using MelriNex.SenseGateway.Client;
using MelriNex.SenseGateway.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PelroLix;

namespace TorvaVia.Tests;

/// <summary>
/// The gateway client (008), registered through its DI extension as the program does, against the
/// cloud stand-in on loopback ports of its own.
/// </summary>
public class CloudTests : IAsyncLifetime
{
    private readonly string _stateDir = Directory.CreateTempSubdirectory("cloud-tests").FullName;
    private readonly HttpClient _http = new();
    private WebApplication _cloud = null!;
    private ISenseGatewayClient _gateway = null!;

    public async Task InitializeAsync()
    {
        _cloud = CloudApp.Build(["--Cloud:HttpPort=0", "--Cloud:HttpsPort=0", $"--Cloud:StateDir={_stateDir}"]);
        await _cloud.StartAsync();
        var baseUri = CloudApp.Addresses(_cloud).Http;
        _http.BaseAddress = baseUri;
        _gateway = new ServiceCollection().AddSenseGatewayClient(o => o.BaseUri = baseUri)
            .BuildServiceProvider().GetRequiredService<ISenseGatewayClient>();
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        _http.Dispose();
        Directory.Delete(_stateDir, true);
    }

    private async Task<(Guid Id, string Key)> Register()
    {
        var id = Guid.NewGuid();
        var code = await _gateway.GetRegistrationCode(id, "test-host", SenseInstanceOsFamily.Linux);
        Assert.Equal(new RegisterInstanceApiKeyResponse(true, false, null), await _gateway.GetRegistrationApiKey(code.ApiKeyToken));
        (await _http.GetAsync(code.ConfirmationLink)).EnsureSuccessStatusCode();
        var confirmed = await _gateway.GetRegistrationApiKey(code.ApiKeyToken);
        Assert.True(confirmed.RegistrationConfirmed);
        return (id, confirmed.ApiKey!);
    }

    [Fact]
    public async Task Registration_IssuesKeyOnConfirmation_AndUnregisterRevokesIt()
    {
        Assert.True(await _gateway.IsReachable());
        var (id, key) = await Register();

        Assert.Equal(id, (await _gateway.GetInstanceInfo(key)).Id);
        await _gateway.UnregisterInstance(id, key);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _gateway.GetInstanceInfo(key));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task Upload_IsDeduplicated_AndMetaSyncAnswersLatestPositions()
    {
        var (_, key) = await Register();
        var meta = new SenseMeasurementCloudRelevantMetadata(Guid.NewGuid(), "M", new TimeOnly(6, 0), "Europe/Berlin", [], null,
            new MelriNex.SenseGateway.Models.ValueProfile([]));
        Assert.Null((await _gateway.SyncMeasurementMeta(key, meta)).LatestCloudIntervalTo);

        var t0 = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var intervals = Enumerable.Range(1, 4).Select(i => new UploadedInterval(t0.AddSeconds(30 * i), 30, StateFlags.Ok,
            50, 60, 61, 70, 71, 72, [], [], 1, i, "AA==")).ToArray();
        await _gateway.UploadIntervals(key, intervals[..3], meta.Id);
        await _gateway.UploadIntervals(key, intervals[2..], meta.Id);
        await _gateway.UploadEvents(key, [new UploadedEvent(t0, 7, 1, "x")], meta.Id);

        var sync = await _gateway.SyncMeasurementMeta(key, meta);
        Assert.Equal(SyncResult.Unchanged, sync.MeasurementMetaSyncResult);
        Assert.Equal(intervals[^1].IntervalTo, sync.LatestCloudIntervalTo);
        Assert.Equal(7, sync.LatestCloudMeasurementEventId);
        var held = await _http.GetFromJsonAsync<System.Text.Json.JsonElement>($"admin/measurements/{meta.Id}");
        Assert.Equal(4, held.GetProperty("intervals").GetArrayLength());
    }

    [Fact]
    public async Task Hub_RefusesBadKey_AndCarriesRemoteCommands()
    {
        var (id, key) = await Register();
        await using var bad = _gateway.BuildHubConnection("wrong");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => bad.StartAsync(CancellationToken.None));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);

        await using var hub = _gateway.BuildHubConnection(key);
        hub.OnRemoteCommand(request => Task.FromResult(RemoteCommandResult.Ok(request.PayloadJson)));
        await hub.StartAsync(CancellationToken.None);
        var response = await _http.PostAsJsonAsync($"admin/instances/{id}/command", new { command = "get-measurement", payload = new { measurementId = id } });
        var result = await response.Content.ReadFromJsonAsync<RemoteCommandResult>();
        Assert.True(result!.Success);
        Assert.Contains(id.ToString(), result.DataJson);
    }
}
