// Stand-in for the program's cloud side, which cannot be had here: the sense gateway (HTTP routes and
// the live-value-hub, Gateway.cs), the sensor maintenance API (Maintenance.cs) and the B2C sign-in
// (SignIn.cs), in one ASP.NET Core program that listens on 127.0.0.1 only.
// This file builds the host: the ports (Cloud:HttpPort, default 5080, serving gateway, maintenance API
// and admin routes; Cloud:HttpsPort, default 5443, serving the sign-in), the user everything is done
// for (Cloud:User:*), and the self-signed TLS certificate of the HTTPS port, kept in Cloud:StateDir as
// tls-cert.pem/tls-key.pem, plus ca-bundle.pem = the system CAs and that certificate, for the
// program's SSL_CERT_FILE.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CloudStandIn;

/// <summary>The one user of the stand-in: owner of confirmed instances and the signed-in user.</summary>
public record StandInUser(string Id, string DisplayName, string GivenName, string Surname);

/// <summary>Where the TLS certificate of the sign-in port and the CA bundle trusting it were written.</summary>
public record TlsFiles(string CertificatePem, string CaBundle);

public static class CloudApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var stateDir = config["Cloud:StateDir"] ?? Path.Combine(Path.GetTempPath(), "torvavia-cloud");
        Directory.CreateDirectory(stateDir);
        var tls = LoadOrCreateTlsCertificate(stateDir, config["Cloud:SystemCaFile"], out var tlsFiles);

        var httpPort = config.GetValue("Cloud:HttpPort", 5080);
        var httpsPort = config.GetValue("Cloud:HttpsPort", 5443);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(tls));
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        builder.Services.AddSingleton(tlsFiles);
        builder.Services.AddSingleton(new StandInUser(
            config["Cloud:User:Id"] ?? "8d3f52c4-6a1e-4f0b-9c27-1b5e7a40d913",
            config["Cloud:User:DisplayName"] ?? "Stand-in User",
            config["Cloud:User:GivenName"] ?? "Stand-in",
            config["Cloud:User:Surname"] ?? "User"));
        builder.Services.AddSingleton<GatewayState>();
        builder.Services.AddSingleton<MaintenanceState>();
        builder.Services.AddSingleton<SignInState>();
        // Remote command results (e.g. get-measurements) can outgrow SignalR's 32 KB default.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);

        var app = builder.Build();
        app.UseLiveValueHubApiKey();
        app.MapGateway();
        app.MapMaintenance();
        app.MapSignIn();
        return app;
    }

    /// <summary>The bound addresses once started (ports may have been 0): the HTTP one and the HTTPS one.</summary>
    public static (Uri Http, Uri Https) Addresses(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.Select(a => new Uri(a)).ToList();
        return (addresses.First(a => a.Scheme == "http"), addresses.First(a => a.Scheme == "https"));
    }

    /// <summary>
    /// Reuses the certificate of an earlier run (so a running program keeps trusting it), otherwise
    /// makes a self-signed one for 127.0.0.1/localhost; writes the CA bundle either way.
    /// </summary>
    private static X509Certificate2 LoadOrCreateTlsCertificate(string stateDir, string? systemCaFile, out TlsFiles files)
    {
        var certPath = Path.Combine(stateDir, "tls-cert.pem");
        var keyPath = Path.Combine(stateDir, "tls-key.pem");
        X509Certificate2? cert = null;
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            try
            {
                cert = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                if (cert.NotAfter < DateTime.Now.AddDays(1)) cert = null;
            }
            catch (CryptographicException)
            {
                cert = null;
            }
        }

        if (cert is null)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1, O=Cloud stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllText(certPath, cert.ExportCertificatePem() + "\n");
        }

        // SSL_CERT_FILE replaces the system bundle for the process that sets it, so the bundle
        // carries the system CAs too.
        var bundlePath = Path.Combine(stateDir, "ca-bundle.pem");
        var system = new[] { systemCaFile, "/etc/ssl/certs/ca-certificates.crt", "/etc/pki/tls/certs/ca-bundle.crt", "/etc/ssl/cert.pem" }
            .FirstOrDefault(f => !string.IsNullOrEmpty(f) && File.Exists(f));
        var systemPem = system is null ? "" : File.ReadAllText(system).TrimEnd() + "\n";
        File.WriteAllText(bundlePath, systemPem + cert.ExportCertificatePem() + "\n");

        files = new TlsFiles(certPath, bundlePath);
        return cert;
    }
}
