// Stand-in for the USB sound level sensor that DrabeLix.SensorInterface (SensorConnection) drives.
// It speaks the sensor's line protocol on one end of a pty pair made by socat (the program opens the
// other end) and computes everything it sends from a settable level, no recorded data:
//   socat pty,raw,echo=0,link=/tmp/tv/sensor pty,raw,echo=0,link=/tmp/tv/sensor.dev &
//   dotnet Sensor.dll /tmp/tv/sensor.dev
// Environment: SENSOR_STANDIN_SERIAL (serial number), SENSOR_STANDIN_LEVEL (LAeq in dB, default 55),
// SENSOR_STANDIN_LEVEL_FILE (file holding the level, re-read each second), SENSOR_STANDIN_INTERVAL_SECONDS
// (interval length, default 60), SENSOR_STANDIN_CERT=EMPTY (start without the self-made certificate).
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace StandIn.Devices;

public sealed class StandInSensor
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const int Bands = 31;
    /// <summary>A- and C-weighted sum of a flat spectrum of 0 dB bands.</summary>
    private static readonly double FlatA = Sum(Enumerable.Range(0, Bands).Select(i => Weighting.A(Freq(i))));
    private static readonly double FlatC = Sum(Enumerable.Range(0, Bands).Select(i => Weighting.C(Freq(i))));

    private readonly object _writeLock = new();
    private readonly Dictionary<string, string> _stored = new();
    private readonly List<double[]> _intervalTicks = [];
    private readonly DateTime _started = DateTime.UtcNow;
    private readonly int _intervalSeconds;
    private readonly string? _levelFile;
    private double _level;
    private Stream? _out;
    private string _vals = "NONE", _adc = "BOTH", _wpMode = "OFF";
    private int _syncCycles, _blockNo, _inBlock = 15;
    private bool _opening;
    private uint _ticks, _frames;
    private readonly byte[] _block = new byte[15 * 136];

    public StandInSensor(string? serial = null, double? level = null, int? intervalSeconds = null, bool? withCertificate = null)
    {
        Func<string, string?> env = Environment.GetEnvironmentVariable;
        _level = level ?? (double.TryParse(env("SENSOR_STANDIN_LEVEL"), Inv, out var l) ? l : 55);
        _levelFile = env("SENSOR_STANDIN_LEVEL_FILE");
        _intervalSeconds = intervalSeconds ?? (int.TryParse(env("SENSOR_STANDIN_INTERVAL_SECONDS"), out var s) && s > 0 ? s : 60);
        _stored["INFO"] = $"{serial ?? env("SENSOR_STANDIN_SERIAL") ?? "S1-0001234"};R3;1;2024-05-14;";
        _stored["LEVELCALI"] = "1.0;MC-230;C-0457;Stand-in factory;2024-05-14;";
        _stored["INFOCERT"] = _stored["LEVELCALICERT"] = _stored["SENSORCERT"] = "EMPTY";
        if (withCertificate ?? env("SENSOR_STANDIN_CERT") != "EMPTY")
        {
            // A self-made sensor certificate and key, as the factory would store them.
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=Stand-in sensor", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            var p = rsa.ExportParameters(true);
            _stored["SENSORCERT"] = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            _stored["SENSORKEY"] = Convert.ToBase64String([.. p.Modulus!, .. p.D!]);
        }
    }

    /// <summary>The level (LAeq, dB) the sent values are computed from.</summary>
    public double Level { get => _level; set => _level = value; }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Sensor <pty path>");
            return 2;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cts.Cancel();
        Console.WriteLine($"Stand-in sensor on {args[0]}");
        await new StandInSensor().RunAsync(args[0], cts.Token);
        return 0;
    }

    /// <summary>Answers requests on the port and sends the enabled values until cancelled.</summary>
    public async Task RunAsync(string port, CancellationToken ct)
    {
        using var input = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        await using var output = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        _out = output;
        var reader = new Thread(() =>
        {
            using var lines = new StreamReader(input, Encoding.ASCII);
            try
            {
                while (lines.ReadLine() is { } line)
                {
                    if (line.Trim('\0', ' ', '\r') is { Length: > 0 } request) Send(Answer(request));
                }
            }
            catch (Exception) when (ct.IsCancellationRequested) { }
        }) { IsBackground = true };
        reader.Start();
        try
        {
            for (long last = 0; !ct.IsCancellationRequested;)
            {
                await Task.Delay(1000 - DateTime.UtcNow.Millisecond, ct);
                // A timer that fires a little early would otherwise give the same second twice.
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() is var now && now != last) Second(last = now);
            }
        }
        catch (OperationCanceledException) { }
        lock (_writeLock) _out = null;
    }

    private void Send(string line)
    {
        lock (_writeLock)
        {
            _out?.Write(Encoding.ASCII.GetBytes(line + "\n"));
            _out?.Flush();
        }
    }

    private string Answer(string request)
    {
        var f = request.Split(';');
        var cmd = f[0].TrimStart('*');
        var name = cmd.TrimEnd('?', '!');
        string Ok() => $"*{name};OK";
        string Reply(string v) => $"*{name};{v}";
        switch (cmd)
        {
            case "INFO?":
                var info = _stored["INFO"].Split(';');
                return $"*INFO;{info[0]};{info[1]};{info[2]};{info[3]};2.3.1_P01;0039001F3431510D37383935";
            case "INFO!" when f.Length == 6:
            case "LEVELCALI!" when f.Length == 7:
                _stored[name] = string.Join(';', f[1..]);
                return Ok();
            case "INFOCERT?" or "LEVELCALICERT?" or "SENSORCERT?" or "LEVELCALI?":
                return Reply(_stored[name]);
            case "INFOCERT!" or "LEVELCALICERT!" or "SENSORCERT!" or "SENSORKEY!" when f.Length == 2 && IsBase64(f[1]):
                _stored[name] = f[1];
                return Ok();
            case "STATE?":
                var minutes = 41_523 + (int)(DateTime.UtcNow - _started).TotalMinutes;
                return $"*STATE;{minutes};{_syncCycles};4987;4902;{34 + _ticks % 3};47";
            case "VALS?":
                return Reply(_vals);
            case "VALS!" when f.Length == 2 && f[1] is "NONE" or "FTI" or "TI" or "I" or "F" or "T":
                // Values (re)enabled: integration restarts at the next interval boundary, and the
                // interval that ends at the boundary after it opens a new signed block.
                lock (_intervalTicks) { _vals = f[1]; _intervalTicks.Clear(); _inBlock = 15; _opening = true; }
                return Ok();
            case "SYNCCLOCK!" when f.Length == 3:
                _syncCycles++;
                return Ok();
            case "ADCCHANNEL?":
                return Reply(_adc);
            case "ADCCHANNEL!" when f.Length == 2 && f[1] is "BOTH" or "LS" or "HS":
                _adc = f[1];
                return Ok();
            case "WPFILTER?":
                return Reply(_wpMode == "OFF" ? "OFF" : "ON");
            case "WPFILTER!" when f.Length == 2 && f[1] is "ON" or "OFF":
                _wpMode = f[1] == "ON" ? "V1_OEM" : "OFF";
                return Ok();
            case "WPFILTERMODE?":
                return Reply(_wpMode);
            case "WPFILTERMODE!" when f.Length == 2 && f[1] is "OFF" or "V1_OEM" or "V2_W1":
                _wpMode = f[1];
                return Ok();
            case "DFU!" or "RST!":
                _vals = "NONE";
                return Reply("ADJOSSOS");
            default:
                return $"*ERR;{cmd}";
        }
    }

    private static bool IsBase64(string s) => Convert.TryFromBase64String(s, new byte[s.Length], out _);

    /// <summary>Once a second: a tick and a frame, an interval at each multiple of the interval length
    /// (the first one a whole interval after the boundary that follows enabling the values), diagnostics every 10 s.</summary>
    private void Second(long unixSeconds)
    {
        if (_vals == "NONE") return;
        if (_levelFile != null && File.Exists(_levelFile) && double.TryParse(File.ReadAllText(_levelFile).Trim(), Inv, out var fromFile))
        {
            _level = fromFile;
        }
        var flags = _wpMode == "OFF" ? 0 : 16;
        // A flat third-octave spectrum whose A-weighted sum is the level, slowly swaying by 1 dB.
        var la = _level + Math.Sin(unixSeconds * 2 * Math.PI / 10);
        var band = la - FlatA;
        double[] Levels(double b) => [b + FlatA, b + FlatC, b + 10 * Math.Log10(Bands)];
        double[] tick = [.. Levels(band), .. Levels(band + 1.2), .. Enumerable.Repeat(band, Bands), .. Enumerable.Repeat(band + 1.2, Bands)];
        tick = [.. tick.Select(v => Math.Round(v, 1))];
        if (_vals.Contains('T'))
        {
            _ticks++;
            Send($"#T;{flags};{Join(tick)};0");
        }
        if (_vals.Contains('F'))
        {
            _frames++;
            Send($"#F;{Join([.. Levels(band + 0.4), .. Enumerable.Repeat(band + 0.4, Bands)], 1)};0");
        }
        if (_vals.Contains('I'))
        {
            lock (_intervalTicks)
            {
                _intervalTicks.Add(tick);
                if (unixSeconds % _intervalSeconds == 0)
                {
                    if (_opening) _intervalTicks.Clear();
                    else SendInterval(flags);
                    _opening = false;
                }
            }
        }
        if (unixSeconds % 10 == 0)
        {
            Send($"#D;{_ticks + _frames};{_ticks};3;0;0;0;0");
        }
    }

    /// <summary>Energetic mean of the Leq values and maximum of the MaxF values, signed as a slot of the open block.</summary>
    private void SendInterval(int flags)
    {
        var values = Enumerable.Range(0, 68).Select(k => Math.Round(k is < 3 or >= 6 and < 37
            ? 10 * Math.Log10(_intervalTicks.Average(t => Math.Pow(10, t[k] / 10)))
            : _intervalTicks.Max(t => t[k]), 1)).ToArray();
        if (_inBlock == 15)
        {
            _blockNo++;
            _inBlock = 0;
            Array.Clear(_block);
        }
        _inBlock++;
        // Signed bytes: the 68 values as little-endian int16 tenths, in the order the interval line carries them.
        var slot = _block.AsSpan((_inBlock - 1) * 136, 136);
        for (var k = 0; k < 68; k++)
        {
            var tenths = (short)(decimal.Parse(values[k].ToString("0.0", Inv), Inv) * 10);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(slot[(2 * k)..], tenths);
        }
        var signature = Sign(_block.AsSpan(0, _inBlock * 136));
        Send($"#I;{_intervalTicks.Count};{flags};{Join(values)};{_blockNo};{_inBlock};{signature}");
        _intervalTicks.Clear();
    }

    /// <summary>RSA PKCS#1 v1.5 SHA-1 with the stored key (modulus followed by private exponent); EMPTY without a key.</summary>
    private string Sign(ReadOnlySpan<byte> data)
    {
        if (!_stored.TryGetValue("SENSORKEY", out var keyB64)) return "EMPTY";
        var key = Convert.FromBase64String(keyB64);
        var n = key[..(key.Length / 2)];
        byte[] digestInfo = [0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14, .. SHA1.HashData(data)];
        var em = new byte[n.Length];
        em[1] = 1;
        em.AsSpan(2, n.Length - 3 - digestInfo.Length).Fill(0xff);
        digestInfo.CopyTo(em, n.Length - digestInfo.Length);
        var s = BigInteger.ModPow(new BigInteger(em, true, true), new BigInteger(key[n.Length..], true, true), new BigInteger(n, true, true));
        var sig = new byte[n.Length];
        var raw = s.ToByteArray(true, true);
        raw.CopyTo(sig, n.Length - raw.Length);
        return Convert.ToBase64String(sig);
    }

    private static double Freq(int band) => 1000 * Math.Pow(10, (band - 17) / 10.0);

    private static double Sum(IEnumerable<double> levels) => 10 * Math.Log10(levels.Sum(l => Math.Pow(10, l / 10)));

    private static string Join(IEnumerable<double> values, int decimals = 1) =>
        string.Join(';', values.Select(v => Math.Round(v, decimals).ToString("0.0", Inv)));
}
