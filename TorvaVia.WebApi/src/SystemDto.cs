namespace TorvaVia.WebApi;

/// <summary>
/// Device identity and policy-relevant facts.
/// </summary>
public record SystemDto(
    string Version,
    string Mode,
    string AppLocale,
    bool PinSet,
    bool PrivacyPolicyAccepted,
    CapabilitiesDto Capabilities,
    bool Beta);

/// <summary>
/// Which features this device and client support.
/// </summary>
public record CapabilitiesDto(
    bool Measurement,
    bool Reports,
    bool Calibration,
    bool SensorFitCheck,
    bool Firmware,
    bool PinningSettings,
    bool Forwarding,
    bool Backup,
    bool Maintenance,
    bool Update,
    bool Tray);

/// <summary>
/// Sent to open an operator session; the PIN is carried as a string.
/// </summary>
public record SessionRequest(string Pin);

/// <summary>Operator session.</summary>
public record SessionDto(string Token, DateTimeOffset? ExpiresAt);
