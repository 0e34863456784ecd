namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// Identity and TLS state of the connected networked unit.
/// </summary>
public record NetworkLevelerInfo(
    string Type,
    string Version,
    string Serial,
    string Hostname,
    string EthernetMac,
    string WifiMac,
    int ApiVersion,
    TlsMode Tls,
    string? CertificateSha256,
    CustomCertificateInfo? CustomCertificate,
    bool ApiKeySet,
    bool AdminPasswordSet,
    string FirmwareSlot,
    bool FirmwarePendingVerify);

/// <summary>Custom certificate summary.</summary>
public record CustomCertificateInfo(string Subject, string Expires, string Sha256);
