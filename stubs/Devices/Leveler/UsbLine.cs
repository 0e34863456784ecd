// Stand-in for the leveler's USB serial line: the line protocol DrabeLix.LevelerInterface LevelerConnection speaks, on a
// pty that socat makes (socat PTY,link=<port> STDIO, with this program on socat's stdin/stdout).
using System.Diagnostics;
using System.Globalization;
using System.Net;
using DrabeLix.LevelerInterface;

namespace StandIn.Leveler;

public sealed class UsbLine
{
    private readonly LevelerDevice _device;
    private readonly string _portLink;
    private readonly object _writeLock = new();
    private Process _socat;
    private FileStream? _holdOpen;
    private volatile bool _ticking;

    public UsbLine(LevelerDevice device, string portLink)
    {
        _device = device;
        _portLink = portLink;
    }

    public void Start()
    {
        File.Delete(_portLink);
        _socat = Process.Start(new ProcessStartInfo("socat", $"PTY,raw,echo=0,link={_portLink} STDIO")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        _socat.StandardInput.AutoFlush = true;
        for (var i = 0; i < 100 && !File.Exists(_portLink); i++)
            Thread.Sleep(50);
        // Kept open so socat does not end when the host closes the port (EIO on the pty master).
        _holdOpen = new FileStream(_portLink, FileMode.Open, FileAccess.Write);
        new Thread(ReadLoop) { IsBackground = true, Name = "usb-line" }.Start();
        new Thread(TickLoop) { IsBackground = true, Name = "usb-ticks" }.Start();
    }

    public void Stop()
    {
        _holdOpen?.Dispose();
        try { _socat.Kill(); _socat.WaitForExit(); } catch { }
        File.Delete(_portLink);
    }

    private void Send(string line)
    {
        lock (_writeLock)
            _socat.StandardInput.Write(line + "\n");
    }

    private void ReadLoop()
    {
        string? line;
        while ((line = _socat.StandardOutput.ReadLine()) != null)
        {
            line = line.Trim('\0').Trim();
            if (line.Length == 0)
                continue;
            string reply;
            try
            {
                reply = Handle(line);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
            {
                reply = "*ERR;SYNTAX";
            }
            Send(reply);
            if (line.StartsWith("*NETCFG!") && reply.EndsWith(";OK"))
                Send("#" + EthState()[1..]);
            if (line.StartsWith("*WIFICFG!") && reply.EndsWith(";OK"))
                Send("#" + WifiState()[1..]);
        }
    }

    private void TickLoop()
    {
        while (true)
        {
            Thread.Sleep(1000);
            if (!_ticking)
                continue;
            var l = _device.Levels();
            Send(string.Join(';', "#L", F(l.Ch1Z), F(l.Ch1A), F(l.Ch1C), F(l.Ch2Z), F(l.Ch2A), F(l.Ch2C)));
        }
    }

    private static string F(float v) => LevelerDevice.F(v);

    private static string SourceName(LevelerControlSource s) => s switch
    {
        LevelerControlSource.Usb => "USB",
        LevelerControlSource.Network => "NET",
        _ => "x",
    };

    private static string TlsName(TlsMode m) => m switch { TlsMode.SelfSigned => "SELF", TlsMode.Custom => "CUSTOM", _ => "OFF" };

    private static bool ValidAddress(string s) => IPAddress.TryParse(s, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;

    private string Handle(string line)
    {
        var d = _device;
        var f = line.Split(';');
        var cmd = f[0];
        switch (cmd)
        {
            case "*INFO?":
                return $"*INFO;L1;{d.Version};{d.WifiMac};{d.EthernetMac}";
            case "*STATE?":
                return $"*STATE;{d.MeasurementCount};{F(d.Fenledex)};{(d.Bypass ? "BYPASS" : "x")};{SourceName(d.CurrentSource)};LINE;";
            case "*GAIN?":
                var source = d.CurrentSource; // ends a lapsed lease first
                return $"*GAIN;{F(d.GainReduction)};{SourceName(source)}";
            case "*GAIN!":
                if (f[1] == "AUTO")
                {
                    d.Release(LevelerControlSource.Usb, "usb");
                    return "*GAIN;OK";
                }
                var gain = float.Parse(f[1], CultureInfo.InvariantCulture);
                int? state = f.Length > 2 ? int.Parse(f[2], CultureInfo.InvariantCulture) : null;
                return d.Command(LevelerControlSource.Usb, "usb", gain, null, state) ? "*GAIN;OK" : "*ERR;LOCKED NET";
            case "*BYPASS?":
                return "*BYPASS;" + (d.Bypass ? "ON" : "OFF");
            case "*BYPASS!":
                return d.Command(LevelerControlSource.Usb, "usb", null, f[1] == "ON", null) ? "*BYPASS;OK" : "*ERR;LOCKED NET";
            case "*TICK!":
                _ticking = f[1] == "ON";
                return "*TICK;OK";
            case "*RST!":
                // A reboot: the stream stops and control goes back to the device; configuration stays.
                _ticking = false;
                d.Release(d.CurrentSource, d.Client);
                return "*RST;OK";
            case "*NETCFG?":
                var e = d.Ethernet;
                return $"*NETCFG;{(e.Dhcp ? "dhcp" : "static")};{e.Ip};{e.Netmask};{e.Gateway};{e.Dns}";
            case "*NETCFG!":
                if (f[1] == "static" && !(ValidAddress(f[2]) && ValidAddress(f[3])))
                    return "*ERR;INVALID";
                d.Ethernet = new EthernetConfig(f[1] == "dhcp", f[2], f[3], f[4], f[5]);
                return "*NETCFG;OK";
            case "*WIFICFG?":
                var w = d.Wifi;
                return $"*WIFICFG;{(w.Enabled ? "1" : "0")};{w.Ssid};{w.Password};{(w.Dhcp ? "dhcp" : "static")};{w.Ip};{w.Netmask};{w.Gateway};{w.Dns}";
            case "*WIFICFG!":
                // The static address of a disabled radio is not checked.
                if (f[1] == "1" && f[4] == "static" && !(ValidAddress(f[5]) && ValidAddress(f[6])))
                    return "*ERR;INVALID";
                d.Wifi = new WifiConfig(f[1] == "1", f[2], f[3], f[4] == "dhcp", f[5], f[6], f[7], f[8]);
                return "*WIFICFG;OK";
            case "*ETHSTATE?":
                return EthState();
            case "*WIFISTATE?":
                return WifiState();
            case "*HOSTNAME?":
                return $"*HOSTNAME;{d.EffectiveHostname};{d.Hostname}";
            case "*HOSTNAME!":
                d.Hostname = f[1];
                return "*HOSTNAME;OK";
            case "*APIKEY?":
                return "*APIKEY;" + d.ApiKey;
            case "*APIKEY!":
                d.ApiKey = f[1];
                return "*APIKEY;OK";
            case "*ADMINPW?":
                return "*ADMINPW;" + (d.AdminPassword.Length > 0 ? "SET" : "UNSET");
            case "*ADMINPW!":
                d.AdminPassword = f[1];
                return "*ADMINPW;OK";
            case "*TLS?":
                return $"*TLS;{TlsName(d.TlsConfigured)};{TlsName(d.TlsActive)};{d.CertificateSha256};0";
            case "*TLS!":
                d.TlsConfigured = LevelerTlsMode(f[1]);
                return "*TLS;OK";
            case "*CERT?":
                return "*CERT;" + d.CertificateSha256;
            case "*CERT!":
                if (f[1] != "REGEN")
                    return "*ERR;SYNTAX";
                d.RegenerateCertificate();
                return "*CERT;OK;" + d.CertificateSha256;
            default:
                // Certificate upload, firmware update and the bootloader are not part of the stand-in.
                return "*ERR;UNSUPPORTED";
        }
    }

    private static TlsMode LevelerTlsMode(string s) => s switch
    {
        "SELF" => TlsMode.SelfSigned,
        "CUSTOM" => TlsMode.Custom,
        "OFF" => TlsMode.Off,
        _ => throw new FormatException(s),
    };

    /// <summary>The wired link is always up; DHCP leases the loopback address the API listens on.</summary>
    private string EthState()
    {
        var e = _device.Ethernet;
        return e.Dhcp
            ? "*ETHSTATE;CONNECTED;dhcp;127.0.0.1;255.0.0.0;;"
            : $"*ETHSTATE;CONNECTED;static;{e.Ip};{e.Netmask};{e.Gateway};{e.Dns}";
    }

    /// <summary>There is no radio: an enabled Wi-Fi never finds its network.</summary>
    private string WifiState()
    {
        var w = _device.Wifi;
        return w.Enabled
            ? $"*WIFISTATE;ERROR;{(w.Dhcp ? "dhcp" : "static")};;;;;{w.Ssid};;;NO AP FOUND"
            : "*WIFISTATE;DISABLED;dhcp;;;;;;;;";
    }
}
