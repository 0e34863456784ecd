// Stand-in for the sensor maintenance API: GET api/devices/my-certificates and POST
// api/devices/sign-register-level-calibration, for a bearer token issued by the sign-in stand-in
// (SignIn.cs). At start it makes an RSA key and a self-signed calibrator (CA) certificate. A level
// calibration is signed with that key (SHA-256, PKCS#1 v1.5) over the byte layout the sensor interface
// signs (capsule type 61, capsule serial number 61, calibrated-for 121 bytes of NUL-padded ASCII, then
// year-2000, month, day), and every signing issues a new 2048-bit sensor key with a certificate from
// the calibrator certificate, handed out as the sensor takes them: the certificate as base64 DER, the
// key as base64 of modulus followed by private exponent. The sensor signs its intervals with that key,
// and the program verifies them with that certificate.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DrabeLix.Devices.Models;

namespace CloudStandIn;

public class MaintenanceState
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (StandInUser User, DateTimeOffset ValidTo)> _accessTokens = new();
    private readonly List<object> _calibrations = new();
    private readonly StandInUser _user;
    private string _lastUsedCalibratorDevice = "";

    public X509Certificate2 CalibratorCertificate { get; }
    public Guid CalibratorId { get; } = Guid.NewGuid();
    public const int CertificateNumber = 1;

    public MaintenanceState(StandInUser user)
    {
        _user = user;
        // The key stays with the certificate for the program's lifetime.
        var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={user.DisplayName}, OU=Calibrator {CertificateNumber}, O=Cloud stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        CalibratorCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    public string IssueAccessToken(StandInUser user, TimeSpan lifetime)
    {
        var token = Gateway.RandomToken();
        lock (_lock) _accessTokens[token] = (user, DateTimeOffset.UtcNow + lifetime);
        return token;
    }

    public StandInUser? UserOf(HttpRequest http)
    {
        var header = http.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (_lock)
            return _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var entry) && entry.ValidTo > DateTimeOffset.UtcNow ? entry.User : null;
    }

    public List<CertificateInfo> CertificatesOf(StandInUser user)
    {
        lock (_lock)
            return user.Id != _user.Id ? [] :
            [
                new CertificateInfo(CalibratorId, user.DisplayName, CertificateNumber, CalibratorCertificate.NotBefore, CalibratorCertificate.NotAfter,
                    false, true, _lastUsedCalibratorDevice),
            ];
    }

    public object[] Calibrations()
    {
        lock (_lock) return _calibrations.ToArray();
    }

    public SignLevelCalibrationResponseWithSensorCert Sign(StandInUser user, SignLevelCalibrationRequest request)
    {
        var calibration = request.Calibration;
        using var calibratorKey = CalibratorCertificate.GetRSAPrivateKey()!;
        var signature = calibratorKey.SignData(DataToSign(calibration), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        using var sensorKey = RSA.Create(2048);
        var sensorRequest = new CertificateRequest($"CN={request.SensorSn}, SERIALNUMBER={request.SensorMcuId}, O=Cloud stand-in", sensorKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        sensorRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        sensorRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        var validFrom = DateTimeOffset.UtcNow.AddMinutes(-5);
        var validTo = DateTimeOffset.UtcNow.AddYears(2);
        using var sensorCertificate = sensorRequest.Create(CalibratorCertificate, validFrom, validTo, RandomNumberGenerator.GetBytes(12));
        var parameters = sensorKey.ExportParameters(true);
        var sensorKeyBase64 = Convert.ToBase64String([.. parameters.Modulus!, .. parameters.D!]);

        lock (_lock)
        {
            _lastUsedCalibratorDevice = request.CalibratorDevice;
            _calibrations.Add(new
            {
                signedAt = DateTimeOffset.UtcNow, signedBy = user.Id, request.SensorSn, request.SensorMcuId, request.CalibratorId,
                request.CertificateNumber, request.CalibratorDevice, calibration, sensorCertificateSerial = sensorCertificate.SerialNumber, validTo,
            });
        }
        return new SignLevelCalibrationResponseWithSensorCert(Convert.ToBase64String(signature), CalibratorCertificate.ExportCertificatePem(),
            Convert.ToBase64String(sensorCertificate.RawData), sensorKeyBase64, validFrom, validTo);
    }

    /// <summary>The bytes the sensor interface signs for a level calibration (gain is not part of them).</summary>
    private static byte[] DataToSign(LevelCalibrationData calibration)
    {
        var date = DateOnly.FromDateTime(calibration.CalibrationDate);
        return
        [
            .. Encoding.ASCII.GetBytes(calibration.CapsuleType.PadRight(61, '\0')),
            .. Encoding.ASCII.GetBytes(calibration.CapsuleSerialNumber.PadRight(61, '\0')),
            .. Encoding.ASCII.GetBytes(calibration.CalibratedFor.PadRight(121, '\0')),
            (byte)(date.Year - 2000), (byte)date.Month, (byte)date.Day,
        ];
    }
}

public static class Maintenance
{
    public static void MapMaintenance(this WebApplication app)
    {
        app.MapGet("/api/devices/my-certificates", (HttpRequest http, MaintenanceState state) =>
            state.UserOf(http) is { } user ? Results.Ok(state.CertificatesOf(user)) : Error(401, "not-authenticated"));

        app.MapPost("/api/devices/sign-register-level-calibration", (SignLevelCalibrationRequest request, HttpRequest http, MaintenanceState state) =>
        {
            if (state.UserOf(http) is not { } user) return Error(401, "not-authenticated");
            if (request.Calibration is null || string.IsNullOrEmpty(request.SensorSn) || request.Calibration.CapsuleType is null
                || request.Calibration.CapsuleSerialNumber is null || request.Calibration.CalibratedFor is null)
                return Error(400, "invalid-request");
            if (!state.CertificatesOf(user).Any(c => c.CalibratorId == request.CalibratorId && c.CertificateNumber == request.CertificateNumber && c.LevelCalibrationPermission))
                return Error(403, "certificate-not-permitted");
            return Results.Ok(state.Sign(user, request));
        });

        // The page APIs:Maintenance:CalibratorApplicationUrl points at.
        app.MapGet("/calibrator", (MaintenanceState state) =>
            Results.Content($"<!DOCTYPE html><html><head><title>Calibrator application</title></head><body><p>Calibrator certificate {MaintenanceState.CertificateNumber}: {System.Net.WebUtility.HtmlEncode(state.CalibratorCertificate.Subject)}</p></body></html>", "text/html"));
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
}
