namespace TorvaVia.WebApi;

/// <summary>
/// Device identity and policy-relevant facts.
/// </summary>
public record SystemDto(
    string Version,
    string Platform,
    string Locale,
    bool OperatorPinSet,
    bool PrivacyPolicyAccepted,
    CapabilitiesDto Capabilities,
    bool Beta);

/// <summary>
/// Which features this device and client support.
/// </summary>
public record CapabilitiesDto(
    bool Leveler,
    bool LevelerDevice,
    bool Cloud,
    bool Update,
    bool Import,
    bool Calibration,
    bool LiveScreens,
    bool ValueProfiles,
    bool ExternalApi,
    bool AutonomousMode,
    bool Spectrum);

/// <summary>
/// Sent to open an operator session; the PIN is carried as a string.
/// </summary>
public record SessionRequest(string Pin);

/// <summary>Operator session.</summary>
public record SessionDto(string Token, DateTimeOffset? ExpiresAt);
