namespace TorvaVia.WebApi;

/// <summary>
/// One calibrator certificate as the UI sees it: id, display name, expiry, and the
/// calibrator device it was last used for.
/// </summary>
public record CalibratorCertificateDto(Guid CalibratorId, string CalibratorName, DateTime ValidTo,
    string? LastUsedCalibratorDevice);

/// <summary>Calibration sign-in state plus the calibrator list when signed in.</summary>
public record CalibrationStateDto(bool SignedIn, string? DisplayName, string? CalibratorApplicationUrl,
    List<CalibratorCertificateDto>? Certificates);

/// <summary>The sign call's input.</summary>
public record CalibrationSignRequest(decimal Gain, Guid CalibratorId, string CalibratedFor, string CalibratorDevice);
