// Stand-in for the leveler device's state (the hardware is not available here): configuration,
// leveling control and the computed levels, shared by the USB line protocol (UsbLine.cs) and the
// HTTP API (HttpApi.cs).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DrabeLix.LevelerInterface;
using DrabeLix.LevelerInterface.Network;
using StandIn.Devices;

namespace StandIn.Leveler;

public sealed class LevelerDevice
{
    /// <summary>A source that sent nothing for this long loses control.</summary>
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();
    private readonly DateTimeOffset _started = DateTimeOffset.Now;

    public string Serial { get; }
    public string Version => "1.4.0";
    public string WifiMac { get; }
    public string EthernetMac { get; }

    /// <summary>The line input: a sine tone of this level (dB) and frequency (Hz).</summary>
    public float ToneDb { get; set; }
    public float ToneHz { get; set; }

    // Configuration, as set over USB.
    public EthernetConfig Ethernet { get; set; } = new(true, "", "", "", "");
    public WifiConfig Wifi { get; set; } = new(false, "", "", true, "", "", "", "");
    public string Hostname { get; set; } = "";
    public string ApiKey { get; set; }
    public string AdminPassword { get; set; } = "";
    public TlsMode TlsConfigured { get; set; } = TlsMode.SelfSigned;
    public TlsMode TlsActive => TlsConfigured == TlsMode.Off ? TlsMode.Off : TlsMode.SelfSigned; // no custom certificate uploaded
    public X509Certificate2 Certificate { get; private set; }
    public string CertificateSha256 => Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();

    // Leveling state.
    public float GainReduction { get; private set; }
    public bool Bypass { get; private set; }
    public int TorvaViaState { get; private set; }
    public LevelerControlSource Source { get; private set; }
    public string? Client { get; private set; }
    private DateTimeOffset _lastCommand;

    // Wrong API keys in a row lock the API out for a while.
    private int _failedKeys;
    private DateTimeOffset _lockedUntil;

    public LevelerDevice(string serial, string apiKey, float toneDb, float toneHz)
    {
        Serial = serial;
        ApiKey = apiKey;
        ToneDb = toneDb;
        ToneHz = toneHz;
        var n = BitConverter.ToUInt32(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(serial))); // stable across runs
        WifiMac = $"02:4C:31:{(n >> 16) & 0xff:X2}:{(n >> 8) & 0xff:X2}:{n & 0xff:X2}";
        EthernetMac = $"02:4C:32:{(n >> 16) & 0xff:X2}:{(n >> 8) & 0xff:X2}:{n & 0xff:X2}";
        RegenerateCertificate();
    }

    public string EffectiveHostname => Hostname.Length > 0 ? Hostname : "l1-" + Serial.ToLowerInvariant();
    public TimeSpan Uptime => DateTimeOffset.Now - _started;
    /// <summary>One measurement per second since power-on.</summary>
    public int MeasurementCount => (int)Uptime.TotalSeconds;

    public void RegenerateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={EffectiveHostname}.local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(EffectiveHostname + ".local");
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Gives control to <paramref name="source"/> when nobody holds it, it already does, or the
    /// holder's lease ran out. Returns false when another source or client holds it.
    /// </summary>
    private bool Take(LevelerControlSource source, string? client)
    {
        EndLapsedLease();
        if (Source != LevelerControlSource.None && (Source != source || Client != client))
            return false;
        Source = source;
        Client = client;
        _lastCommand = DateTimeOffset.Now;
        return true;
    }

    /// <summary>A holder that sent nothing for the lease time loses control. Called with the lock held.</summary>
    private void EndLapsedLease()
    {
        if (Source != LevelerControlSource.None && DateTimeOffset.Now - _lastCommand > Lease)
            ReleaseLocked();
    }

    private void ReleaseLocked()
    {
        // Back to the device's own control: no reduction.
        Source = LevelerControlSource.None;
        Client = null;
        GainReduction = 0;
        TorvaViaState = 0;
    }

    /// <summary>Applies the values set, if <paramref name="source"/> may control. Null = refused.</summary>
    public bool Command(LevelerControlSource source, string? client, float? gain, bool? bypass, int? torvaViaState)
    {
        lock (_lock)
        {
            if (!Take(source, client))
                return false;
            if (bypass is { } b) Bypass = b;
            if (gain is { } g) GainReduction = Math.Min(0, g); // a reduction is <= 0 dB
            if (torvaViaState is { } s) TorvaViaState = s;
            return true;
        }
    }

    public void Release(LevelerControlSource source, string? client)
    {
        lock (_lock)
            if (Source == source && Client == client)
                ReleaseLocked();
    }

    public LevelerControlSource CurrentSource
    {
        get
        {
            lock (_lock)
            {
                EndLapsedLease();
                return Source;
            }
        }
    }

    public NetworkLevelingState LevelingState()
    {
        var source = CurrentSource;
        lock (_lock)
            return new NetworkLevelingState(source, Client, TorvaViaState, GainReduction, Bypass,
                source == LevelerControlSource.None ? null : DateTimeOffset.Now - _lastCommand, Lease);
    }

    /// <summary>Checks an API key; null = accepted, else the HTTP status refusing it.</summary>
    public HttpStatusCode? CheckApiKey(string? key)
    {
        lock (_lock)
        {
            if (DateTimeOffset.Now < _lockedUntil)
                return HttpStatusCode.TooManyRequests;
            if (ApiKey.Length == 0 || key == ApiKey)
            {
                _failedKeys = 0;
                return null;
            }
            if (++_failedKeys >= 5)
            {
                _failedKeys = 0;
                _lockedUntil = DateTimeOffset.Now.AddSeconds(30);
            }
            return HttpStatusCode.Unauthorized;
        }
    }

    /// <summary>
    /// Channel 1 is the line input (the tone), channel 2 the leveler's output: the input less the
    /// (negative) gain reduction unless bypassed. Z, A and C weighting of the tone's frequency.
    /// </summary>
    public LevelReading Levels()
    {
        lock (_lock)
        {
            var input = ToneDb;
            var output = Bypass ? input : input + GainReduction;
            float a = (float)Weighting.A(ToneHz), c = (float)Weighting.C(ToneHz);
            return new LevelReading(DateTimeOffset.Now, input, input + a, input + c, output, output + a, output + c);
        }
    }

    /// <summary>The room level the leveler's own measurement gives: speakers fed by the output, 15 dB above the line.</summary>
    public float Fenledex => Levels().Ch2A + 15f;

    public static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
