using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using DrabeLix.SensorInterface;
using StandIn.Devices;

namespace TorvaVia.Tests;

/// <summary>
/// xUnit runs tests in the same named collection one at a time, so these tests never overlap.
/// </summary>
[Collection("StandInSensor")]
public class SensorTests
{
    [Fact]
    public async Task SensorConnection_rejects_error_replies_and_reads_empty_or_short_replies_as_missing()
    {
        // Disposal runs in reverse: the connection closes first and socat is killed last.
        using var pty = new PtyPair();
        using var device = new RawDevice(pty.Device);
        using var discovery = new SensorDiscovery();
        using var connection = discovery.ConnectUsingPort(pty.App);

        var state = connection.GetState();
        // An error reply echoing the request is rejected, not parsed as a state.
        Assert.Equal("*STATE?", await device.Answer("*ERR;STATE?"));
        await Assert.ThrowsAsync<MalformedResponseException>(() => state);

        // Three fields after INFO are too few, so the whole reply is rejected.
        var shortInfo = connection.GetSysInfo();
        await device.Answer("*INFO;S1;R3");
        await Assert.ThrowsAsync<MalformedResponseException>(() => shortInfo);

        var sysInfo = connection.GetSysInfo();
        await device.Answer("*INFO;S1;R3;1;2024-05-14;2.3.1_P01;UID");
        // A valid INFO reply makes the connection send a second request, *INFOCERT?, before the
        // task completes; EMPTY yields a null certificate.
        Assert.Equal("*INFOCERT?", await device.Answer("*INFOCERT;EMPTY"));
        var (info, infoCertificate) = await sysInfo;
        // The _P01 suffix on the firmware field is not part of FirmwareVersion.
        Assert.Equal(("2.3.1", ProtocolVersions.ProtocolV1), (info.FirmwareVersion, info.ProtocolVersion));
        Assert.Null(infoCertificate);

        var calibration = connection.GetLevelCalibration();
        // This short calibration reply is read as missing, with no exception and no certificate
        // request.
        await device.Answer("*LEVELCALI;1.0;MC-230;C-1;lab");
        var (levelCalibration, calibrationCertificate) = await calibration;
        Assert.Null(levelCalibration);
        Assert.Null(calibrationCertificate);

        var sensorCertificate = connection.GetSensorCertificate();
        await device.Answer("*SENSORCERT;EMPTY");
        Assert.Null(await sensorCertificate);
    }

    /// <summary>
    /// The first caller's continuation (here on a held context, like a busy UI thread) runs only after the
    /// next request has taken the freed slot; that request still gets its reply.
    /// </summary>
    [Theory]
    [InlineData("*STATE;5;1;3300;3200;30;40")]
    [InlineData("*ERR;STATE?")]
    public async Task SensorConnection_keeps_the_next_request_when_the_previous_caller_resumes_late(string firstReply)
    {
        using var pty = new PtyPair();
        using var device = new RawDevice(pty.Device);
        using var discovery = new SensorDiscovery();
        using var connection = discovery.ConnectUsingPort(pty.App);
        // The held context is current only while the first GetState starts, so only that caller's
        // continuation is queued; the second call on the thread pool runs without it.
        var held = new HeldContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(held);
        _ = connection.GetState();
        SynchronizationContext.SetSynchronizationContext(previous);
        var second = Task.Run(() => connection.GetState());

        // The first request is answered with either a valid state or an error, the two theory
        // cases.
        await device.Answer(firstReply);
        // The first caller's continuation runs just before the second reply is written; the 7
        // clock sync cycles, against 1 in the first reply, show the reply reached the second
        // caller.
        Assert.Equal("*STATE?", await device.Answer("*STATE;5;7;3300;3200;30;40", held.Run));
        // The timeout makes a lost reply fail the test instead of hanging it.
        Assert.Equal(7, (await second.WaitAsync(TimeSpan.FromSeconds(5))).ClockSyncCycles);
    }

    private sealed class HeldContext : SynchronizationContext
    {
        /// <summary>
        /// Posted callbacks are queued rather than run, like a busy UI thread; Run drains them on
        /// the calling thread.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();
        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
        public void Run() { while (_posted.TryDequeue(out var p)) p.Item1(p.Item2); }
    }
}

/// <summary>
/// One stand-in sensor on a pty, listed by the native USB watcher stand-in, for the whole test run:
/// the watcher sets its library resolver once per process, so every test that needs discovery uses
/// this initialized instance (register <see cref="Discovery"/> as the ISensorDiscovery of a host).
/// </summary>
public static class SharedStandInSensor
{
    public const string Serial = "S1-TEST01";
    /// <summary>
    /// Lazy runs StartAsync once, and every caller gets the same task, including a failed one.
    /// </summary>
    private static readonly Lazy<Task<(ISensorDiscovery, DiscoveredSensor, StandInSensor)>> Instance = new(StartAsync);

    public static Task<(ISensorDiscovery Discovery, DiscoveredSensor Sensor, StandInSensor Device)> Get() => Instance.Value;

    private static async Task<(ISensorDiscovery, DiscoveredSensor, StandInSensor)> StartAsync()
    {
        var pty = new PtyPair();
        // The pty lives for the whole run and is only released at process exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => pty.Dispose();
        var device = new StandInSensor(Serial, level: 62, intervalSeconds: 2);
        // The device loop is never cancelled, so it runs until the process ends.
        _ = device.RunAsync(pty.Device, CancellationToken.None);
        UsbStandIn.Add($"0483|A3C1|{Serial}|Sound Sensor S1|{pty.App}");
        // Adds a second, non-sensor entry; each Add appends with ';', giving "first;second".
        UsbStandIn.Add("303A|83D1|L-NOT-A-SENSOR|Leveler|/dev/null");
        var discovery = new OnceInitializedDiscovery(new SensorDiscovery());
        await discovery.InitializeUSBSupport();
        return (discovery, new DiscoveredSensor("Sound Sensor S1", Serial, pty.App), device);
    }

    private sealed class OnceInitializedDiscovery(SensorDiscovery inner) : ISensorDiscovery
    {
        private Task? _initialized;
        public event EventHandler<DiscoveredSensor> SensorConnected { add => inner.SensorConnected += value; remove => inner.SensorConnected -= value; }
        public event EventHandler<DiscoveredSensor> SensorDisconnected { add => inner.SensorDisconnected += value; remove => inner.SensorDisconnected -= value; }
        public IEnumerable<DiscoveredSensor> DiscoveredSensors => inner.DiscoveredSensors;
        /// <summary>
        /// The first task is cached, so later calls wait on the same initialization.
        /// </summary>
        public Task InitializeUSBSupport() => _initialized ??= inner.InitializeUSBSupport();
        public ISensorConnection Connect(DiscoveredSensor sensor) => inner.Connect(sensor);
        public ISensorConnection ConnectUsingSerialNumber(string serialNumber) => inner.ConnectUsingSerialNumber(serialNumber);
        public ISensorConnection ConnectUsingPort(string serialPort) => inner.ConnectUsingPort(serialPort);
        /// <summary>
        /// The empty Dispose keeps the shared inner discovery alive when a host disposes its
        /// services.
        /// </summary>
        public void Dispose() { }
    }
}

/// <summary>Adds a device to USB_STANDIN_DEVICES in the native environment the watcher stand-in reads (and the managed copy).</summary>
public static class UsbStandIn
{
    /// <summary>
    /// The lock keeps read-append-write atomic, so two Adds cannot drop an entry.
    /// </summary>
    private static readonly object Lock = new();

    [DllImport("libc", EntryPoint = "getenv")]
    private static extern IntPtr GetEnv(string name);

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    /// <param name="device">vid|pid|serial|product|port</param>
    public static void Add(string device)
    {
        lock (Lock)
        {
            // This reads the native environment, where setenv writes; an unset variable gives a
            // null pointer, which becomes null and so starts a new list.
            var current = Marshal.PtrToStringAnsi(GetEnv("USB_STANDIN_DEVICES"));
            var devices = string.IsNullOrEmpty(current) ? device : current + ";" + device;
            SetEnvironment("USB_STANDIN_DEVICES", devices);
        }
    }

    /// <summary>Sets a variable in the native environment (read by native code: the watcher stand-in, OpenSSL) and the managed copy.</summary>
    internal static void SetEnvironment(string name, string value)
    {
        // With overwrite set to 1, any existing value is replaced.
        SetEnv(name, value, 1);
        Environment.SetEnvironmentVariable(name, value);
    }
}

/// <summary>A linked pty pair made by socat: the program opens <see cref="App"/>, a device <see cref="Device"/>.</summary>
public sealed class PtyPair : IDisposable
{
    private readonly Process _socat;

    public PtyPair()
    {
        var dir = Directory.CreateTempSubdirectory("pty").FullName;
        App = Path.Combine(dir, "app");
        Device = Path.Combine(dir, "device");
        // socat joins two raw, echo-free ptys and puts symlinks to them at App and Device.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={App} pty,raw,echo=0,link={Device}");
        // Waits up to 100 × 20 ms, about 2 s, for both links, and goes on even if they never
        // appear.
        for (var i = 0; i < 100 && !(File.Exists(App) && File.Exists(Device)); i++) Thread.Sleep(20);
    }

    public string App { get; }
    public string Device { get; }

    public void Dispose()
    {
        _socat.Kill();
        // Waits for the killed socat to exit before the ptys are relied on being gone.
        _socat.WaitForExit();
    }
}

/// <summary>The device end of a pty driven by a test: reads one request, writes the given reply.</summary>
internal sealed class RawDevice(string port) : IDisposable
{
    /// <summary>
    /// A one-byte buffer sends each read and write straight to the pty; FileShare.ReadWrite lets
    /// the two streams open the same port.
    /// </summary>
    private readonly StreamReader _in = new(new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1), Encoding.ASCII);
    private readonly FileStream _out = new(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);

    public async Task<string?> Answer(string reply, Action? beforeReply = null)
    {
        // If no request arrives within 5 s, a TimeoutException fails the test instead of blocking
        // it.
        var request = await _in.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // Runs after the request is read and before the reply is written, so work can be placed
        // between the two.
        beforeReply?.Invoke();
        await _out.WriteAsync(Encoding.ASCII.GetBytes(reply + "\n"));
        return request;
    }

    public void Dispose()
    {
        _out.Dispose();
        _in.Dispose();
    }
}
