using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DrabeLix.LevelerInterface.Control;
using Microsoft.Extensions.Logging;

namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// Client of the leveler's REST API under <c>/api/v1/</c>: GET status, levels and info, POST
/// control/network to level and DELETE control/network to release. The API key goes in the
/// <see cref="ApiKeyHeader"/> header; with a pin the server certificate must match it.
/// </summary>
public sealed class LevelerHttpClient : IDisposable
{
    public const string ApiKeyHeader = "X-Api-Key";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger<LevelerHttpClient> _log;
    /// <summary>Fingerprint of the last certificate that failed the pin, for the exception.</summary>
    private string? _rejectedFingerprint;

    public LevelerEndpoint Endpoint { get; }

    public LevelerHttpClient(LevelerEndpoint endpoint, string? apiKey, ILogger<LevelerHttpClient> log)
    {
        Endpoint = endpoint;
        _log = log;
        var handler = new HttpClientHandler();
        if (endpoint.UsesTls)
            handler.ServerCertificateCustomValidationCallback = ValidateCertificate;
        _http = new HttpClient(handler) { BaseAddress = endpoint.BaseUri, Timeout = TimeSpan.FromSeconds(5) };
        if (!string.IsNullOrEmpty(apiKey))
            _http.DefaultRequestHeaders.Add(ApiKeyHeader, apiKey);
    }

    private bool ValidateCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        var pin = Endpoint.NormalizedPin;
        if (string.IsNullOrEmpty(pin))
            // Without a pin only the system trust store can vouch for the certificate; a pinned
            // endpoint not enrolled yet accepts the device's self-signed one.
            return errors == SslPolicyErrors.None || Endpoint.Security == LevelerNetworkSecurity.HttpsPinned;
        var actual = certificate == null ? "" : Sha256Hex(certificate.RawData);
        if (actual == pin)
            return true;
        _rejectedFingerprint = actual;
        return false;
    }

    private static string Sha256Hex(byte[] der) => Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();

    public Task<NetworkLevelerStatus> GetStatus(CancellationToken cancellationToken = default)
        => Send<NetworkLevelerStatus>(HttpMethod.Get, "status", null, cancellationToken);

    public Task<LevelReading> GetLevels(CancellationToken cancellationToken = default)
        => Send<LevelReading>(HttpMethod.Get, "levels", null, cancellationToken);

    public Task<NetworkLevelerInfo> GetInfo(CancellationToken cancellationToken = default)
        => Send<NetworkLevelerInfo>(HttpMethod.Get, "info", null, cancellationToken);

    /// <summary>
    /// Takes network control and applies the values set. A 403 is the device declining control
    /// (USB active or another client): it comes back as a result that is not accepted.
    /// </summary>
    public Task<NetworkLevelingResult> Level(float? gainReduction, bool? bypass, int? torvaViaState, CancellationToken cancellationToken = default)
        => Send<NetworkLevelingResult>(HttpMethod.Post, "control/network",
            new LevelerCommand(gainReduction, bypass, torvaViaState), cancellationToken, acceptForbidden: true);

    /// <summary>Hands control back to the device.</summary>
    public Task Release(CancellationToken cancellationToken = default)
        => Send<object>(HttpMethod.Delete, "control/network", null, cancellationToken);

    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool acceptForbidden = false)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException e) when (_rejectedFingerprint != null)
        {
            var actual = _rejectedFingerprint;
            _rejectedFingerprint = null;
            throw new LevelerCertificateMismatchException(Endpoint.NormalizedPin!, actual, e);
        }

        using (response)
        {
            if (response.IsSuccessStatusCode || (acceptForbidden && response.StatusCode == HttpStatusCode.Forbidden))
            {
                if (typeof(T) == typeof(object))
                    return default!;
                return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
            }

            var code = await ReadErrorCode(response, cancellationToken);
            _log.LogDebug("Leveler {Method} {Path}: {Status} {Code}", method, path, (int)response.StatusCode, code);
            throw new LevelerApiException(response.StatusCode, code);
        }
    }

    /// <summary>An error body of the form <c>{"error":"CODE"}</c> gives the error code.</summary>
    private static async Task<string?> ReadErrorCode(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the certificate a TLS server presents, without trusting it, and returns its SHA-256
    /// as lowercase hex, the form a pin takes.
    /// </summary>
    public static async Task<string> FetchCertificateSha256(string host, int port)
    {
        using var tcp = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await tcp.ConnectAsync(host, port, cts.Token);
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
        using var certificate = new X509Certificate2(ssl.RemoteCertificate!);
        return Sha256Hex(certificate.RawData);
    }

    public void Dispose() => _http.Dispose();
}
