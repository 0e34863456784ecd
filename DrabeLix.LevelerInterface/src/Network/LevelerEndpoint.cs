namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// Where the host app located a leveler, with an optional SHA-256 pin of
/// the leveler's certificate.
/// </summary>
public record LevelerEndpoint(
    string Host,
    LevelerNetworkSecurity Security = LevelerNetworkSecurity.PlainHttp,
    string? CertificateSha256 = null,
    int? Port = null)
{
    /// <summary>
    /// Any Security value other than the enum's default counts as TLS.
    /// </summary>
    public bool UsesTls => Security != default(LevelerNetworkSecurity);

    // The leveler API lives on its own path prefix, so base off /api/v1/.
    public Uri BaseUri => new UriBuilder(UsesTls ? "https" : "http", Host,
        Port ?? (UsesTls ? 443 : 80), "/api/v1/").Uri;

    /// <summary>
    /// Colons are removed, outer whitespace is trimmed and the result is lowercased, e.g.
    /// "AB:CD:EF" becomes "abcdef". A null pin stays null.
    /// </summary>
    internal string? NormalizedPin => CertificateSha256?.Replace(":", "").Trim().ToLowerInvariant();
}
