using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DrabeLix.LevelerInterface;
using DrabeLix.SensorInterface;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorvaVia.API;
using TorvaVia.Core;
using TorvaVia.Core.Update;
using TorvaVia.WebApi;

namespace TorvaVia.Tests;

/// <summary>
/// Builds and starts the web host the way the desktop host does (TorvaVia.App.MacOS Program.Run), on a TestServer.
/// Its data folder is the test run's TORVAVIA_DATA (set in StoreTests' module initializer) and is
/// shared, so tests that start a host join <c>[Collection(TestWebHost.Collection)]</c> (run alone) and undo what
/// they change. The process has one native USB watcher, owned by the device tests' shared discoveries, so the host
/// gets discoveries without devices unless <c>services</c> registers others (e.g. the shared stand-in sensor's).
/// </summary>
public static class TestWebHost
{
    public const string Collection = "web host";
    /// <summary>The Origin the UI API's same-origin filter accepts for the TestServer's host.</summary>
    public const string Origin = "http://localhost";

    /// <param name="services">Replaces registrations before the build (e.g. the shared stand-in discoveries).</param>
    /// <param name="beforeUi">Runs after InitializeTorvaVia and before MapTorvaViaUi (e.g. to map the external API).</param>
    public static async Task<WebApplication> StartAsync(Func<WebApplication, Task>? beforeUi = null, Action<IServiceCollection>? services = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = Environments.Production });
        builder.WebHost.UseTestServer();
        builder.Configuration["APIs:SenseGateway"] = "http://127.0.0.1:9/";
        builder.AddTorvaVia<DummyUpdater, NoFileExporter>();
        builder.Services.AddDrabeLixSensorInterface();
        builder.Services.AddTorvaViaAPI(addSwaggerToOuterContainer: true);
        builder.Services.AddSingleton<ISensorDiscovery, NoSensors>().AddSingleton<ILevelerDiscovery, NoLevelers>();
        services?.Invoke(builder.Services);
        var app = builder.Build();
        await app.InitializeTorvaVia();
        if (beforeUi != null) await beforeUi(app);
        app.MapTorvaViaUi();
        await app.StartAsync();
        return app;
    }

    /// <summary>A loopback port that is free now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A client of the started host that sends the accepted Origin.</summary>
    public static HttpClient UiClient(this WebApplication app)
    {
        var client = app.GetTestClient();
        client.DefaultRequestHeaders.Add("Origin", Origin);
        return client;
    }

    /// <summary>Sends a request to the UI API, asserts its status and returns the JSON body (default when empty).</summary>
    public static async Task<JsonElement> Send(HttpClient ui, HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.NoContent)
    {
        var response = await ui.SendAsync(new HttpRequestMessage(method, "/api/ui/v1" + path) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    internal class NoFileExporter : IFileExporter
    {
        public Task Export(Stream stream, string fileName) => Task.CompletedTask;
    }

    private sealed class NoSensors : ISensorDiscovery
    {
        public event EventHandler<DiscoveredSensor> SensorConnected { add { } remove { } }
        public event EventHandler<DiscoveredSensor> SensorDisconnected { add { } remove { } }
        public IEnumerable<DiscoveredSensor> DiscoveredSensors => [];
        public Task InitializeUSBSupport() => Task.CompletedTask;
        public ISensorConnection Connect(DiscoveredSensor sensor) => throw new InvalidOperationException();
        public ISensorConnection ConnectUsingSerialNumber(string serialNumber) => throw new InvalidOperationException();
        public ISensorConnection ConnectUsingPort(string serialPort) => throw new InvalidOperationException();
        public void Dispose() { }
    }

    internal sealed class NoLevelers : ILevelerDiscovery
    {
        public event EventHandler<DiscoveredLeveler>? LevelerConnected { add { } remove { } }
        public event EventHandler<DiscoveredLeveler>? LevelerDisconnected { add { } remove { } }
        public IEnumerable<DiscoveredLeveler> DiscoveredLevelers => [];
        public Task InitializeUSBSupport() => Task.CompletedTask;
        public ILevelerConnection Connect(DiscoveredLeveler leveler) => throw new InvalidOperationException();
        public ILevelerConnection ConnectUsingSerialNumber(string serialNumber) => throw new InvalidOperationException();
        public ILevelerConnection ConnectUsingPort(string serialPort) => throw new InvalidOperationException();
        public void Dispose() { }
    }
}

[CollectionDefinition(TestWebHost.Collection, DisableParallelization = true)]
public class TestWebHostCollection;
