/*
 * Immutable record of the configured and active TLS mode, plus certificate fingerprint.
 */
namespace DrabeLix.LevelerInterface;

public record TlsConfig(
    TlsMode Configured,
    TlsMode Active,
    string CertificateSha256,
    bool CustomCertificateAvailable);
