// Stand-in for the leveler's REST API under /api/v1/ (what DrabeLix.LevelerInterface LevelerHttpClient calls), served on
// 127.0.0.1 over HTTPS with the device's self-signed certificate and over plain HTTP, as its TLS mode
// says, and for its mDNS/DNS-SD announcement (Makaretu.Dns.Multicast, loopback interface only).
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using DrabeLix.LevelerInterface;
using DrabeLix.LevelerInterface.Control;
using DrabeLix.LevelerInterface.Network;
using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;

namespace StandIn.Leveler;

public static class HttpApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static WebApplication Build(LevelerDevice device, int httpsPort, int httpPort, IPAddress? address = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(address ?? IPAddress.Loopback, httpsPort, l => l.UseHttps(new HttpsConnectionAdapterOptions
            {
                // Looked up per connection, so a regenerated certificate is served at once.
                ServerCertificateSelector = (_, _) => device.Certificate,
            }));
            k.Listen(address ?? IPAddress.Loopback, httpPort);
        });
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            // Only the scheme of the active TLS mode answers.
            if (ctx.Request.IsHttps != (device.TlsActive != TlsMode.Off))
            {
                ctx.Response.StatusCode = StatusCodes.Status421MisdirectedRequest;
                return;
            }
            if (device.CheckApiKey(ctx.Request.Headers[LevelerHttpClient.ApiKeyHeader]) is { } refused)
            {
                await Write(ctx, (int)refused, new { error = refused == HttpStatusCode.TooManyRequests ? "LOCKED_OUT" : "UNAUTHORIZED" });
                return;
            }
            await next();
        });

        var api = app.MapGroup("/api/v1");
        // The memory info here is this process's managed heap size from the garbage collector,
        // with the other two fields fixed at 0, not figures read from a device.
        api.MapGet("/status", (HttpContext ctx) => Write(ctx, 200, new NetworkLevelerStatus(device.Uptime, device.Levels(), device.LevelingState(),
            EthernetStatus(device), WifiStatus(device), new NetworkMemoryInfo(GC.GetTotalMemory(false), 0, 0))));
        api.MapGet("/levels", (HttpContext ctx) => Write(ctx, 200, device.Levels()));
        api.MapGet("/info", (HttpContext ctx) => Write(ctx, 200, new NetworkLevelerInfo("L1", device.Version, device.Serial, device.EffectiveHostname,
            device.EthernetMac, device.WifiMac, 1, device.TlsActive, device.TlsActive == TlsMode.Off ? null : device.CertificateSha256, null,
            device.ApiKey.Length > 0, device.AdminPassword.Length > 0, "ota_0", false)));
        api.MapPost("/control/network", async (HttpContext ctx) =>
        {
            var command = await JsonSerializer.DeserializeAsync<LevelerCommand>(ctx.Request.Body, Json) ?? new LevelerCommand();
            var client = ctx.Connection.RemoteIpAddress?.ToString();
            var accepted = device.Command(LevelerControlSource.Network, client, command.GainReduction, command.Bypass, command.TorvaViaState);
            var leveling = device.LevelingState();
            LevelingRejectReason? reason = accepted ? null
                : leveling.Source == LevelerControlSource.Usb ? LevelingRejectReason.UsbActive : LevelingRejectReason.OtherNetworkClient;
            await Write(ctx, accepted ? 200 : 403, new NetworkLevelingResult(accepted, reason, leveling, device.Levels()));
        });
        api.MapDelete("/control/network", (HttpContext ctx) =>
        {
            device.Release(LevelerControlSource.Network, ctx.Connection.RemoteIpAddress?.ToString());
            ctx.Response.StatusCode = 204;
        });
        return app;
    }

    private static Task Write(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        return JsonSerializer.SerializeAsync(ctx.Response.Body, body, body.GetType(), Json);
    }

    private static EthernetStatus EthernetStatus(LevelerDevice d)
        => d.Ethernet.Dhcp
            ? new(NetworkLinkState.Connected, true, "127.0.0.1", "255.0.0.0", null, null)
            : new(NetworkLinkState.Connected, false, d.Ethernet.Ip, d.Ethernet.Netmask, d.Ethernet.Gateway, d.Ethernet.Dns);

    private static WifiStatus WifiStatus(LevelerDevice d)
        => d.Wifi.Enabled
            ? new(NetworkLinkState.Error, d.Wifi.Dhcp, null, null, null, null, d.Wifi.Ssid, null, null, "NO AP FOUND")
            : new(NetworkLinkState.Disabled, true, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Announces the API as _fenledex-leveler._tcp on the loopback interface with the TXT keys the
    /// network discovery reads (type, tls, host, serial, ver, fp).
    /// </summary>
    public static IDisposable Announce(LevelerDevice device, int httpsPort, int httpPort)
    {
        var mdns = new MulticastService(_ => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)) { UseIpv6 = false };
        var sd = new ServiceDiscovery(mdns);
        var tls = device.TlsActive != TlsMode.Off;
        var profile = new ServiceProfile($"L1 {device.Serial} ({device.EffectiveHostname})", "_fenledex-leveler._tcp",
            (ushort)(tls ? httpsPort : httpPort), new[] { IPAddress.Loopback });
        profile.AddProperty("type", "L1");
        profile.AddProperty("tls", tls ? "SELF" : "OFF");
        profile.AddProperty("host", device.EffectiveHostname);
        profile.AddProperty("serial", device.Serial);
        profile.AddProperty("ver", device.Version);
        if (tls)
            profile.AddProperty("fp", device.CertificateSha256);
        sd.Advertise(profile);
        mdns.Start();
        return new Announcement(sd, mdns);
    }

    /// <summary>The discovery does not own a multicast service it was given, so both are disposed.</summary>
    private sealed class Announcement(ServiceDiscovery sd, MulticastService mdns) : IDisposable
    {
        public void Dispose()
        {
            sd.Dispose();
            mdns.Dispose();
        }
    }
}
