using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DrabeLix.LevelerInterface;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ObraTo;
using PelroLix;
using StandIn.Leveler;
using TorvaVia.Core.Leveler;

using static TorvaVia.Tests.TestWebHost;

namespace TorvaVia.Tests;

/// <summary>Leveler jobs drive both shared stand-ins (sensor and leveler): run alone, after the parallel collections.</summary>
[CollectionDefinition("LevelerJobs", DisableParallelization = true)]
public class LevelerJobsCollection;

/// <summary>
/// The leveler jobs through the UI API of the web host as the desktop host builds it: the stand-in
/// sensor's level against a measurement's limits drives the stand-in leveler over USB and the network,
/// and the leveler is set up over USB.
/// </summary>
[Collection("LevelerJobs")]
public class LevelerJobTests
{
    private const string Ui = "/api/ui/v1";
    /// <summary>The app's network endpoints carry no port (443): the stand-in's API is also served on 127.0.0.2:443/80.</summary>
    private const string NetworkHost = "127.0.0.2";
    private static readonly Lazy<Task> NetworkApi = new(async () =>
        await HttpApi.Build((await StandInLeveler.Get()).Device, 443, 80, IPAddress.Parse(NetworkHost)).StartAsync());

    /// <summary>The one started USB discovery of the process; the host's Initialize must not start it again.</summary>
    private sealed class SharedLevelerDiscovery(LevelerDiscovery inner) : ILevelerDiscovery
    {
        /// <summary>
        /// Subscriptions go straight to the started inner discovery, so the host sees its existing
        /// and future leveler events.
        /// </summary>
        public event EventHandler<DiscoveredLeveler>? LevelerConnected { add => inner.LevelerConnected += value; remove => inner.LevelerConnected -= value; }
        public event EventHandler<DiscoveredLeveler>? LevelerDisconnected { add => inner.LevelerDisconnected += value; remove => inner.LevelerDisconnected -= value; }
        public IEnumerable<DiscoveredLeveler> DiscoveredLevelers => inner.DiscoveredLevelers;
        public Task InitializeUSBSupport() => Task.CompletedTask;
        public ILevelerConnection Connect(DiscoveredLeveler leveler) => inner.Connect(leveler);
        public ILevelerConnection ConnectUsingSerialNumber(string serialNumber) => inner.ConnectUsingSerialNumber(serialNumber);
        public ILevelerConnection ConnectUsingPort(string serialPort) => inner.ConnectUsingPort(serialPort);
        /// <summary>
        /// Empty, so disposing a test host leaves the shared discovery running for the next test.
        /// </summary>
        public void Dispose() { }
    }

    private static async Task<(WebApplication App, HttpClient Ui, LevelerDevice Device)> Start()
    {
        // Only the discovery part of the shared sensor is registered with the host.
        var (sensors, _, _) = await SharedStandInSensor.Get();
        var leveler = await StandInLeveler.Get();
        // The network API must be up before any test points a measurement at 127.0.0.2.
        await NetworkApi.Value;
        var app = await TestWebHost.StartAsync(services: s => s.AddSingleton(sensors)
            .AddSingleton<ILevelerDiscovery>(new SharedLevelerDiscovery(leveler.Discovery)));
        // The device is returned as well, so tests can check its state directly instead of only
        // through the UI API.
        return (app, app.UiClient(), leveler.Device);
    }

    /// <summary>
    /// Polls the condition every 100 ms and fails the test after 20 s with the text of what it was
    /// waiting for.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
    }

    private static async Task<JsonElement> Get(HttpClient ui, string path) => await ui.GetFromJsonAsync<JsonElement>(Ui + path);

    /// <summary>A measurement leveled over <paramref name="connection"/>, limit 52 dB(A): the stand-in sensor plays 62 dB(A).</summary>
    private static async Task<string> Measurement(HttpClient ui, object connection)
    {
        // Send comes from TestWebHost through the static using and asserts the expected status.
        var id = (await Send(ui, HttpMethod.Post, "/measurements", new { name = "Leveling", dayBoundary = "00:00" }, HttpStatusCode.Created)).GetProperty("id").GetString();
        await Send(ui, HttpMethod.Put, $"/measurements/{id}/leveler",
            new { connection, settings = new { limitValueDbA = 52, mode = "plainPidLeveler" } }, HttpStatusCode.NoContent);
        return id!;
    }

    /// <summary>Records until the leveler holds a gain reduction from <paramref name="source"/>, then stops and sees the device released.</summary>
    private static async Task LevelAndStop(HttpClient ui, LevelerDevice device, string id, LevelerControlSource source, Func<Task>? whileRecording = null)
    {
        // Activates the measurement, then starts the meter; the leveler only acts while recording.
        await Send(ui, HttpMethod.Post, $"/measurements/{id}/activate", null, HttpStatusCode.NoContent);
        await Send(ui, HttpMethod.Post, "/meter/start", null, HttpStatusCode.NoContent);
        try
        {
            // The device must be driven by the expected source and hold more than 1 dB of
            // reduction, showing the loop is acting on the 10 dB excess.
            await Until(() => device.CurrentSource == source && device.GainReduction < -1, "the gain reduction from " + source);
            var leveler = await Get(ui, "/leveler");
            Assert.Equal("active", leveler.GetProperty("state").GetString());
            Assert.True(leveler.GetProperty("gainReduction").GetDecimal() < 0);
            Assert.Equal(80m, leveler.GetProperty("lineLevelDbZ").GetDecimal());
            Assert.Equal("active", (await Get(ui, "/leveler-link")).GetProperty("state").GetString());
            if (whileRecording != null) await whileRecording();
        }
        finally
        {
            await Send(ui, HttpMethod.Post, "/meter/stop", null, HttpStatusCode.NoContent);
            await Send(ui, HttpMethod.Post, "/meter/deactivate", null, HttpStatusCode.NoContent);
        }
        // After the stop, no source may still hold the device.
        await Until(() => device.CurrentSource == LevelerControlSource.None, "the device released");
        // Without a measurement the link idles (and the host is disposed only after that).
        JsonElement link = default;
        // Until takes a synchronous condition, so the request is waited on with .Result. The
        // assignment keeps the last reply for the check.
        await Until(() => (link = Get(ui, "/leveler-link").Result).GetProperty("state").GetString() == "inactive", "the link idle");
    }

    [Fact]
    public async Task Usb_leveling_follows_the_sensor_against_the_limits_with_bypass_and_statistics()
    {
        var (app, ui, device) = await Start();
        await using var host = app;
        // The USB connection of an L1 leveler.
        var id = await Measurement(ui, new { type = "l1Usb" });
        var config = await Get(ui, $"/measurements/{id}/leveler");
        Assert.Equal(("l1Usb", 52m), (config.GetProperty("connection").GetProperty("type").GetString(), config.GetProperty("settings").GetProperty("limitValueDbA").GetDecimal()));
        // A 39 dB(A) limit is refused with 400, with the error keyed by limitValueDbA.
        var refused = await Send(ui, HttpMethod.Put, $"/measurements/{id}/leveler",
            new { connection = new { type = "l1Usb" }, settings = new { limitValueDbA = 39, mode = "plainPidLeveler" } }, HttpStatusCode.BadRequest);
        Assert.True(refused.GetProperty("errors").TryGetProperty("limitValueDbA", out _));

        await LevelAndStop(ui, device, id, LevelerControlSource.Usb, async () =>
        {
            // Bypass is set through the UI, reported at once by /leveler, and reaches the device
            // only after polling.
            await Send(ui, HttpMethod.Put, "/leveler/bypass", new { bypass = true }, HttpStatusCode.NoContent);
            Assert.True((await Get(ui, "/leveler")).GetProperty("bypass").GetBoolean());
            await Until(() => device.Bypass, "bypass on the device");
            await Send(ui, HttpMethod.Put, "/leveler/bypass", new { bypass = false }, HttpStatusCode.NoContent);
            await Until(() => !device.Bypass, "bypass off");
            // The leveling statistics of each recorded interval are stored with the day.
            var day = TimeHelper.GetMeasurementDate(DateTimeOffset.Now, TimeOnly.MinValue).ToString("yyyy-MM-dd");
            JsonElement stats = default;
            // Statistics appear only once an interval has been stored, so the day is polled until
            // levelingStats is a non-empty array.
            await Until(() => (stats = Get(ui, $"/measurements/{id}/days/{day}").Result.GetProperty("levelingStats")).ValueKind == JsonValueKind.Array && stats.GetArrayLength() > 0, "leveling statistics");
            Assert.True(stats[0].GetProperty("gainReductionMin").GetDecimal() < 0);
        });
    }

    [Fact]
    public async Task Network_leveling_with_api_key_and_pinned_certificate_from_usb_settings_and_discovery()
    {
        var (app, ui, device) = await Start();
        await using var host = app;
        // The network settings read off the L1 over USB: its host name, key and certificate pin.
        var fromUsb = await Send(ui, HttpMethod.Post, "/leveler-link/settings-from-usb", null, HttpStatusCode.OK);
        Assert.Equal(("l1Network", device.EffectiveHostname + ".local", StandInLeveler.ApiKey, "httpsPinned", device.CertificateSha256),
            (fromUsb.GetProperty("type").GetString(), fromUsb.GetProperty("host").GetString(), fromUsb.GetProperty("apiKey").GetString(),
                fromUsb.GetProperty("security").GetString(), fromUsb.GetProperty("certificateSha256").GetString()));
        Assert.Equal(device.CertificateSha256, (await Send(ui, HttpMethod.Post, "/leveler-device/certificate", new { host = NetworkHost }, HttpStatusCode.OK))
            .GetProperty("certificateSha256").GetString());
        // The announcement lasts only inside the using block, and discovery must list the device
        // by serial with the same name, security and pin.
        using (HttpApi.Announce(device, 443, 80))
        {
            var found = (await Get(ui, "/leveler-device/discovery")).EnumerateArray().Single(l => l.GetProperty("serial").GetString() == StandInLeveler.Serial);
            Assert.Equal((device.EffectiveHostname + ".local", "httpsPinned", device.CertificateSha256),
                (found.GetProperty("host").GetString(), found.GetProperty("security").GetString(), found.GetProperty("certificateSha256").GetString()));
        }

        var network = new { type = "l1Network", host = NetworkHost, apiKey = StandInLeveler.ApiKey, security = "httpsPinned", certificateSha256 = device.CertificateSha256 };
        Assert.Equal(StandInLeveler.Serial, (await Send(ui, HttpMethod.Post, "/leveler-link/test", network, HttpStatusCode.OK)).GetProperty("serial").GetString());
        // A pin that differs from the device's is refused with 409, and the detail carries the
        // fingerprint actually seen.
        var changed = await Send(ui, HttpMethod.Post, "/leveler-link/test", network with { certificateSha256 = new string('0', 64) }, HttpStatusCode.Conflict);
        Assert.Equal(device.CertificateSha256, changed.GetProperty("detail").GetString());

        // Runs the same record-and-stop check as the USB test, but over the network link.
        await LevelAndStop(ui, device, await Measurement(ui, network), LevelerControlSource.Network,
            async () => Assert.Equal("l1Network", (await Get(ui, "/leveler-link")).GetProperty("type").GetString()));
    }

    [Fact]
    public async Task Device_setup_over_usb_is_written_to_the_leveler_and_read_back()
    {
        var (app, ui, device) = await Start();
        await using var host = app;
        // The serial number is read from the leveler over USB.
        Assert.Equal(StandInLeveler.Serial, (await Get(ui, "/leveler-device")).GetProperty("serialNumber").GetString());
        try
        {
            // A static Ethernet setup; the reply reports whether the device persisted it.
            var ethernet = new { dhcp = false, ip = "10.0.0.5", netmask = "255.255.255.0", gateway = "10.0.0.1", dns = "" };
            Assert.True((await Send(ui, HttpMethod.Put, "/leveler-device/ethernet", ethernet, HttpStatusCode.OK)).GetProperty("persisted").GetBoolean());
            // 256 is out of range for an address octet, so the reply is 400 with the error keyed
            // by ip.
            var refused = await Send(ui, HttpMethod.Put, "/leveler-device/ethernet", ethernet with { ip = "10.0.0.256" }, HttpStatusCode.BadRequest);
            Assert.True(refused.GetProperty("errors").TryGetProperty("ip", out _));
            // A disabled WiFi without DHCP needs no static fields.
            await Send(ui, HttpMethod.Put, "/leveler-device/wifi", new { enabled = false, dhcp = false }, HttpStatusCode.OK);
            // With WiFi enabled, the 5-character password is refused and the 11-character one is
            // accepted.
            var wifi = new { enabled = true, ssid = "Stage", password = "short", dhcp = true, ip = "", netmask = "", gateway = "", dns = "" };
            await Send(ui, HttpMethod.Put, "/leveler-device/wifi", wifi, HttpStatusCode.BadRequest);
            await Send(ui, HttpMethod.Put, "/leveler-device/wifi", wifi with { password = "long enough" }, HttpStatusCode.OK);
            // The device generates a new API key, 32 characters long.
            var key = (await Send(ui, HttpMethod.Post, "/leveler-device/api-key", null, HttpStatusCode.OK)).GetProperty("apiKey").GetString();
            Assert.Equal(32, key!.Length);
            // The host name is stored trimmed and lowercased as "stage-l1", while a name with an
            // underscore is refused.
            var api = new { hostname = " Stage-L1 ", apiKey = key, adminPassword = "", tls = "selfSigned" };
            await Send(ui, HttpMethod.Put, "/leveler-device/network-api", api, HttpStatusCode.OK);
            await Send(ui, HttpMethod.Put, "/leveler-device/network-api", api with { hostname = "stage_l1" }, HttpStatusCode.BadRequest);

            // Checks the device itself, then the same values read back through
            // /leveler-device/config.
            Assert.Equal((new EthernetConfig(false, "10.0.0.5", "255.255.255.0", "10.0.0.1", ""), "Stage", "stage-l1", key),
                (device.Ethernet, device.Wifi.Ssid, device.Hostname, device.ApiKey));
            var config = await Get(ui, "/leveler-device/config");
            Assert.Equal(("10.0.0.5", "Stage", "stage-l1", key, StandInLeveler.Serial),
                (config.GetProperty("ethernet").GetProperty("ip").GetString(), config.GetProperty("wifi").GetProperty("ssid").GetString(),
                    config.GetProperty("networkApi").GetProperty("hostname").GetString(), config.GetProperty("networkApi").GetProperty("apiKey").GetString(),
                    config.GetProperty("device").GetProperty("serialNumber").GetString()));
        }
        finally
        {
            device.Ethernet = new EthernetConfig(true, "", "", "", "");
            device.Wifi = new WifiConfig(false, "", "", true, "", "", "", "");
            device.Hostname = "";
            device.ApiKey = StandInLeveler.ApiKey;
        }
    }

    [Fact]
    public void Leveler_limits_are_40_to_140_dB_and_line_offsets_0_to_200_dB()
    {
        // Both ends are allowed: limits of 40 and 140, and line offsets of 0 and 200, so Validate
        // returns null. A failure returns an item whose Key names the field.
        Assert.Null(LevelerSettingsRules.Validate(new LevelerSettings(40m, 140m, null, 0m, 200m, null, LevelerModes.WithPanic)));
        Assert.Equal("limitValueDbC", LevelerSettingsRules.Validate(new LevelerSettings(40m, 140.1m, null, null, null, null, LevelerModes.WithPanic))?.Key);
        Assert.Equal("lineOffsetDbZ", LevelerSettingsRules.Validate(new LevelerSettings(null, null, 90m, null, null, 200.5m, LevelerModes.WithPanic))?.Key);
    }

    [Fact]
    public void Gain_reduction_is_proportional_and_differential_with_panic_and_audience_compensation()
    {
        // 10 dB over a 90 dB limit: 0.11 * 10 + 0.13 * 10 = 2.4 dB.
        var plain = new LevelerCircuit();
        // As used here, Update takes the limit, the line offset, audience compensation and panic
        // mode, and Level takes the room level and the line level.
        plain.Update(90m, null, false, false);
        plain.Level(100f, 80f);
        Assert.Equal((-2.4m, false), (plain.GainReduction, plain.InPanic));
        // From 8 dB over the limit the panic factor 0.5 replaces 0.13 on the change: 1.1 + 5 = 6.1 dB.
        var panic = new LevelerCircuit();
        // Panic mode is on and the 10 dB excess is past 8 dB, so panic engages.
        panic.Update(90m, null, false, true);
        panic.Level(100f, 80f);
        Assert.Equal((-6.1m, true), (panic.GainReduction, panic.InPanic));
        // The room is louder than line + offset (80 + 15) explains: regulated on 100 / (100 / 95) = 95 dB.
        var audience = new LevelerCircuit();
        // With 95 dB regulated against 90, the excess is 5 dB: 0.11 × 5 + 0.13 × 5 = 1.2 dB. Panic
        // stays off because 5 dB is under the 8 dB threshold.
        audience.Update(90m, 15m, true, true);
        audience.Level(100f, 80f);
        Assert.Equal((-1.2m, 95m), (audience.GainReduction, audience.CompensatedRelevantFenledex));
        // Back under the limit the held reduction shrinks, and never turns into a boost.
        audience.Level(80f, 80f);
        Assert.Equal(0m, audience.GainReduction);
    }

    [Fact]
    public void A_reset_circuit_starts_fresh()
    {
        var circuit = new LevelerCircuit();
        circuit.Update(90m, null, false, false);
        circuit.Level(100f, 80f);
        // Reset must clear what the first call left behind, so the next call repeats the fresh
        // result of 2.4 dB, with the change term taken from zero again.
        circuit.Reset();
        circuit.Level(100f, 80f);
        Assert.Equal(-2.4m, circuit.GainReduction);
    }

    [Fact]
    public void A_compensated_level_under_the_limit_holds_no_reduction_below_zero()
    {
        // Raw 95 dB is over the limit, but line + offset (70 + 15) explain only 85 dB of it.
        var audience = new LevelerCircuit();
        audience.Update(90m, 15m, true, false);
        // Each call regulates on 95 / (95 / 85) = 85 dB, 5 dB under the limit. The reduction
        // therefore stays at zero, and the next change is measured from that −5 dB error.
        for (var i = 0; i < 20; i++) audience.Level(95f, 70f);
        Assert.Equal(0m, audience.GainReduction);
        // 5 dB over the limit then reduces at once: 0.11 * 5 + 0.13 * (5 - -5) = 1.85 dB.
        audience.Level(100f, 80f);
        Assert.Equal(-1.85m, audience.GainReduction);
    }
}
