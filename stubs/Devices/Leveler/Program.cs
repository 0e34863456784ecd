// Stand-in leveler (the hardware is not available here): its USB line on a socat pty, its REST API
// on 127.0.0.1 and its mDNS announcement. Settings (environment):
//   LEVELER_PORT        pty link the host opens as the serial port (default /tmp/torvavia-leveler)
//   LEVELER_HTTPS_PORT  HTTPS port of the API (default 443), LEVELER_HTTP_PORT plain HTTP port (default 80)
//   LEVELER_SERIAL      serial number (default L1TEST0001), LEVELER_API_KEY initial API key (default none)
//   LEVELER_LINE_DB / LEVELER_TONE_HZ  the line input tone: level in dB (default 80) and frequency (default 1000)
//   LEVELER_MDNS=0      no mDNS announcement
// Prints "LEVELER READY <port>" once the pty and the API are up; ends on SIGTERM/Ctrl-C (socat with it).
using System.Globalization;
using StandIn.Leveler;

string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

var portLink = Env("LEVELER_PORT", "/tmp/torvavia-leveler");
var httpsPort = int.Parse(Env("LEVELER_HTTPS_PORT", "443"), CultureInfo.InvariantCulture);
var httpPort = int.Parse(Env("LEVELER_HTTP_PORT", "80"), CultureInfo.InvariantCulture);
var device = new LevelerDevice(Env("LEVELER_SERIAL", "L1TEST0001"), Env("LEVELER_API_KEY", ""),
    float.Parse(Env("LEVELER_LINE_DB", "80"), CultureInfo.InvariantCulture),
    float.Parse(Env("LEVELER_TONE_HZ", "1000"), CultureInfo.InvariantCulture));

var usb = new UsbLine(device, portLink);
usb.Start();
var app = HttpApi.Build(device, httpsPort, httpPort);
await app.StartAsync();
using var mdns = Env("LEVELER_MDNS", "1") == "0" ? null : HttpApi.Announce(device, httpsPort, httpPort);
Console.WriteLine($"LEVELER READY {portLink} https:{httpsPort} http:{httpPort}");

// The host's console lifetime turns SIGTERM/Ctrl-C into ApplicationStopping.
var done = new TaskCompletionSource();
app.Lifetime.ApplicationStopping.Register(() => done.TrySetResult());
await done.Task;
usb.Stop();
await app.StopAsync();
