/*
 * Runs one leveler per test process and checks the client library against it. The leveler is
 * reachable over a pty serial line and an HTTPS API on loopback, and the tests cover USB
 * discovery, device info, gain and bypass control, API-key and certificate-pin failures, and
 * browsing for its network announcement. StandInLeveler.Get starts everything once per process,
 * and each test instance awaits it in InitializeAsync, so every test acts on the same device
 * state. The USB test therefore ends by clearing bypass and releasing control.
 */
using DrabeLix.LevelerInterface;
using DrabeLix.LevelerInterface.Control;
using DrabeLix.LevelerInterface.Network;
using Microsoft.Extensions.Logging.Abstractions;
using StandIn.Leveler;

namespace TorvaVia.Tests;

/// <summary>
/// The stand-in leveler (pty + API on free loopback ports), announced to the native watcher stand-in,
/// and the one USB discovery a test process may start (its watcher registers a DllImport resolver
/// once per assembly). Started once per process: <c>await StandInLeveler.Get()</c>.
/// </summary>
public sealed class StandInLeveler
{
    public const string Serial = "L1TEST0042";
    public const string ApiKey = "test-key";
    public LevelerDevice Device { get; } = new(Serial, ApiKey, 80f, 1000f);
    /// <summary>
    /// The process id in the path keeps test processes running side by side from opening the same
    /// pty.
    /// </summary>
    public string Port { get; } = $"/tmp/torvavia-test-leveler-{Environment.ProcessId}";
    public int HttpsPort { get; } = TestWebHost.FreePort();
    public LevelerDiscovery Discovery { get; } = new();

    /// <summary>
    /// Lazy over a Task makes the first Get run Start, and every later caller awaits that same
    /// task, so the line, the API and USB discovery start only once; a failed start stays cached as
    /// the faulted task.
    /// </summary>
    private static readonly Lazy<Task<StandInLeveler>> Instance = new(Start);
    public static Task<StandInLeveler> Get() => Instance.Value;

    private static async Task<StandInLeveler> Start()
    {
        var s = new StandInLeveler();
        var usb = new UsbLine(s.Device, s.Port);
        usb.Start();
        // The instance lives as long as the process and nothing disposes it, so the serial line is
        // stopped on process exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => usb.Stop();
        await HttpApi.Build(s.Device, s.HttpsPort, TestWebHost.FreePort()).StartAsync();
        // The device entry, whose last three fields are the serial, the name and the pty path, is
        // added before InitializeUSBSupport so that discovery can list it.
        UsbStandIn.Add($"303A|83D1|{Serial}|Leveler|{s.Port}");
        await s.Discovery.InitializeUSBSupport();
        return s;
    }
}

/// <summary>Tests driving the shared stand-in leveler join this collection, so they never run at the same time.</summary>
[Collection("StandInLeveler")]
public class LevelerTests : IAsyncLifetime
{
    private StandInLeveler _f;

    public async Task InitializeAsync() => _f = await StandInLeveler.Get();
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Builds a loopback client pinned to the device's own certificate hash with the right key;
    /// overriding either argument provokes the failure cases.
    /// </summary>
    private LevelerHttpClient Http(string? apiKey = StandInLeveler.ApiKey, string? pin = null)
        => new(new LevelerEndpoint("127.0.0.1", LevelerNetworkSecurity.HttpsPinned, pin ?? _f.Device.CertificateSha256, _f.HttpsPort),
            apiKey, NullLogger<LevelerHttpClient>.Instance);

    [Fact]
    public async Task Usb_discovery_info_gain_and_bypass()
    {
        // The predicate lets other discovered devices exist but demands exactly one with this
        // serial, and the record must match name, serial and pty path.
        var found = Assert.Single(_f.Discovery.DiscoveredLevelers, l => l.SerialNumber == StandInLeveler.Serial);
        Assert.Equal(new DiscoveredLeveler("Leveler", StandInLeveler.Serial, _f.Port), found);

        using var connection = _f.Discovery.Connect(found);
        var info = await connection.GetInfo();
        Assert.Equal("L1", info.Type);
        Assert.Equal(_f.Device.EthernetMac, info.EthernetMac);

        await using var channel = new UsbControlChannel(connection);
        // Sending a command over the channel takes control by USB, which the result reports as the
        // controller and the gain state repeats alongside the -6.5 value.
        var result = await channel.Exchange(new LevelerCommand(GainReduction: -6.5f, Bypass: false, TorvaViaState: 3));
        Assert.False(await connection.GetBypass());
        Assert.Equal(LevelerControlSource.Usb, result.Controller);
        Assert.Equal(new GainState(-6.5f, LevelerControlSource.Usb), await connection.GetGain());

        await connection.SetBypass(true);
        var state = await connection.GetState();
        Assert.True(state.Bypass);
        Assert.Equal(LevelerControlSource.Usb, state.Source);

        // Release hands control back, so the gain source drops to None.
        await channel.Release();
        Assert.Equal(LevelerControlSource.None, (await connection.GetGain()).Source);
        // Bypass is cleared and control released again so the shared device ends with neither
        // bypass nor a controller for later tests.
        await connection.SetBypass(false);
        await channel.Release();
    }

    [Fact]
    public async Task Http_wrong_api_key_is_unauthorized()
    {
        using var http = Http(apiKey: "wrong");
        var e = await Assert.ThrowsAsync<LevelerApiException>(() => http.GetLevels());
        Assert.True(e.IsUnauthorized);
    }

    [Fact]
    public async Task Http_certificate_pin_mismatch()
    {
        // The hash fetched straight from the port equals the device's, so the mismatch below comes
        // from the pin alone.
        Assert.Equal(_f.Device.CertificateSha256, await LevelerHttpClient.FetchCertificateSha256("127.0.0.1", _f.HttpsPort));

        using var http = Http(pin: new string('0', 64));
        var e = await Assert.ThrowsAsync<LevelerCertificateMismatchException>(() => http.GetStatus());
        // Actual carries the hash the server really presented, not the pin the client expected.
        Assert.Equal(_f.Device.CertificateSha256, e.Actual);
    }

    [Fact]
    public async Task Network_discovery_finds_the_announced_leveler()
    {
        // The announcement lasts only until the end of this test.
        using var announcement = HttpApi.Announce(_f.Device, _f.HttpsPort, 0);
        var found = await new LevelerNetworkDiscovery().Browse(TimeSpan.FromSeconds(1));
        var l = Assert.Single(found, l => l.Serial == StandInLeveler.Serial);
        // The browsed entry must carry the HTTPS port, a self-signed TLS mode, the certificate
        // fingerprint and the device's effective hostname.
        Assert.Equal((_f.HttpsPort, TlsMode.SelfSigned, _f.Device.CertificateSha256, _f.Device.EffectiveHostname), (l.Port, l.Tls, l.Fingerprint, l.Host));
        Assert.Contains("127.0.0.1", l.Addresses);
    }
}
