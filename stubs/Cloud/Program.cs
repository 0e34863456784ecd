// Entry point of the cloud stand-in (sense gateway, maintenance API, B2C sign-in; see CloudApp.cs):
// starts it on 127.0.0.1 and prints the addresses and files the program must be pointed at.
using CloudStandIn;

var app = CloudApp.Build(args);
await app.StartAsync();
var (http, https) = CloudApp.Addresses(app);
var tls = app.Services.GetRequiredService<TlsFiles>();
Console.WriteLine($"Cloud stand-in gateway (APIs:SenseGateway) and maintenance API (APIs:Maintenance:BaseUrl): {http}");
Console.WriteLine($"Cloud stand-in sign-in (APIs:Maintenance:Authentication:Instance): {https.ToString().TrimEnd('/')}");
Console.WriteLine($"Cloud stand-in admin: {http}admin/state");
Console.WriteLine($"Cloud stand-in TLS certificate: {tls.CertificatePem}");
Console.WriteLine($"Cloud stand-in CA bundle (SSL_CERT_FILE): {tls.CaBundle}");
await app.WaitForShutdownAsync();
