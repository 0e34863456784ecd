/*
 * Exposes the calibration wizard's HTTP endpoints, which are refused with 409 when the host is a
 * web server. Signing in and out goes through the maintenance client, and the GET and sign-in
 * responses both report its state through State. Signing checks the login, the connected sensor
 * and a stopped measurement, then looks up the chosen calibrator certificate. It has the remote
 * service sign the level calibration, then decodes the returned certificates and signature and
 * writes them to the sensor. Each failure is mapped to a problem response with a short
 * machine-readable code.
 */
using System.Security.Cryptography.X509Certificates;
using TorvaVia.Core;
using TorvaVia.Core.Calibration;
using TorvaVia.Core.Meter;
using DrabeLix.Devices.Models;
using DrabeLix.SensorInterface;

namespace TorvaVia.WebApi;

/// <summary>
/// The calibration wizard: sign in to the maintenance API, list the calibrator
/// certificates and sign the sensor's calibration.
/// </summary>
internal static class UiApiCalibrationEndpoints
{
    /// <summary>Registers the calibration endpoints on the <c>/api/ui/calibration</c> group.</summary>
    public static void MapCalibrationEndpoints(this RouteGroupBuilder api)
    {
        // The filter runs before every endpoint in the group, so a web-server host gets the 409
        // without any handler running.
        var group = api.MapGroup("/calibration").AddEndpointFilter(async (context, next) => UiApiSettingsEndpoints.IsWebServer(context.HttpContext.RequestServices.GetRequiredService<IHostEnvironment>())
            ? Problem(StatusCodes.Status409Conflict, "not-supported", "Calibration is only available in the desktop app.")
            : await next(context));

        group.MapGet("", async (MaintenanceApiClient maintenance) => Json(await State(maintenance)));

        group.MapPost("/sign-in", async (MaintenanceApiClient maintenance, ILogger<MaintenanceApiClient> log) =>
        {
            try
            {
                await maintenance.LogIn();
                // After a successful login the client reports signed in, so State also fetches the
                // certificate list.
                return Json(await State(maintenance));
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Unable to sign in to maintenance API");
                return Problem(StatusCodes.Status502BadGateway, "sign-in-failed", "Unable to sign in.");
            }
        });

        group.MapDelete("/sign-in", (MaintenanceApiClient maintenance) =>
        {
            maintenance.LogOut();
            return Results.NoContent();
        });

        // Preconditions are checked before any remote call, so a missing login, sensor or stopped
        // state costs no network round trip.
        group.MapPost("/sign", async (UiBody<CalibrationSignRequest> body, MaintenanceApiClient maintenance, ISoundLevelMeter slm, ILogger<MaintenanceApiClient> log) =>
        {
            var request = body.Value;
            if (!maintenance.IsLoggedIn)
                return Problem(StatusCodes.Status401Unauthorized, "not-signed-in", "Sign in first.");

            var sensor = slm.ActiveSensor;
            if (sensor is null)
                return Problem(StatusCodes.Status404NotFound, "no-sensor", "No sensor connected.");
            // The sensor is only written while the meter is stopped.
            if (slm.State != RecordingState.Stopped)
                return Problem(StatusCodes.Status409Conflict, "measurement-running", "Stop the measurement first.");

            var certificates = await maintenance.GetMyLevelCalibrationCertificates();
            // SingleOrDefault returns null when no certificate matches and throws when several
            // share the calibrator id.
            var certificate = certificates.SingleOrDefault(c => c.CalibratorId == request.CalibratorId);
            if (certificate is null)
                return UiApiEditEndpoints.Invalid("calibratorId", "Unknown calibrator certificate.");

            LevelCalibrationData data;
            SignLevelCalibrationResponseWithSensorCert response;
            try
            {
                // DateTime.Now.Date keeps only the local date, which later becomes the DateOnly
                // stored with the calibration.
                data = new LevelCalibrationData(request.Gain, sensor.CapsuleType, sensor.CapsuleSerialNumber, request.CalibratedFor, DateTime.Now.Date);
                response = await maintenance.SignRegisterLevelCalibration(sensor.SerialNumber, sensor.McuUid, data, certificate.CalibratorId, certificate.CertificateNumber, request.CalibratorDevice);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Unable to sign the calibration");
                return Problem(StatusCodes.Status502BadGateway, "sign-failed", "Unable to sign the calibration.");
            }

            // This is a separate try block from the signing step, so the client can tell a failed
            // remote signature ("sign-failed") from a failed local store ("store-failed"),
            // although both use 502.
            try
            {
                var calibratorCertificate = X509Certificate2.CreateFromPem(response.CalibratorCertificatePem.AsSpan());
                var signature = Convert.FromBase64String(response.SignatureBase64);
                // The sensor certificate is loaded from base64-decoded bytes with no password and
                // an exportable key.
                var sensorCertificate = new X509Certificate2(Convert.FromBase64String(response.SensorCertificatePem), (string?)null, X509KeyStorageFlags.Exportable);

                await slm.SetCalibrationAndSensorCert(new LevelCalibration(data.Gain, data.CapsuleType, data.CapsuleSerialNumber, data.CalibratedFor, DateOnly.FromDateTime(data.CalibrationDate)), calibratorCertificate, signature, sensorCertificate, response.SensorKeyBase64);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Unable to store the calibration on the sensor");
                return Problem(StatusCodes.Status502BadGateway, "store-failed", "Unable to store the calibration on the sensor.");
            }

            // ActiveSensor is read again after storing, so the reply reflects the sensor's new
            // calibration, or is 204 if no sensor remains.
            var refreshed = slm.ActiveSensor;
            return refreshed is not null ? Json(UiApiMeasurementMapping.ToDto(refreshed)) : Results.NoContent();
        });
    }

    /// <summary>Whether the user is signed in, who it is and the calibrator certificates available.</summary>
    private static async Task<CalibrationStateDto> State(MaintenanceApiClient maintenance)
    {
        // Null means signed out, while an empty list means signed in with no certificates.
        List<CalibratorCertificateDto>? certificates = maintenance.IsLoggedIn
            ? (await maintenance.GetMyLevelCalibrationCertificates())
                .Select(c => new CalibratorCertificateDto(c.CalibratorId, c.CalibratorName, c.ValidTo, c.LastUsedCalibratorDevice))
                .ToList()
            : null;

        // The display name is only sent while signed in.
        return new CalibrationStateDto(maintenance.IsLoggedIn, maintenance.IsLoggedIn ? maintenance.LoggedInUserDisplayName : null, maintenance.CalibratorApplicationUrl, certificates);
    }

    private static IResult Json(object value) => Results.Json(value, UiApiJson.Options);

    /// <summary>
    /// The "code" extension gives clients a stable key beside the human-readable detail.
    /// </summary>
    private static IResult Problem(int status, string code, string detail) =>
        Results.Problem(detail, statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });
}
