/*
 * Wraps two maintenance API calls around an HttpClient that a subclass supplies through GetClient.
 * One reads the caller's certificates and keeps only those with level calibration permission; the
 * other posts a signing request and returns the parsed result, throwing InvalidOperationException
 * when a body parses to null.
 */
namespace DrabeLix.SensorMaintenanceAPI.Client;

using System.Net.Http.Json;
using DrabeLix.Devices.Models;

public abstract class MaintenanceApiClientBase
{
    /// <summary>
    /// Each request calls this once; the returned client needs a base address, since both paths are
    /// relative.
    /// </summary>
    protected abstract HttpClient GetClient();

    public async Task<List<CertificateInfo>> GetMyLevelCalibrationCertificates()
    {
        // A non-success status makes GetFromJsonAsync throw HttpRequestException; a JSON null body
        // throws here.
        var certificates = await GetClient().GetFromJsonAsync<List<CertificateInfo>>("api/devices/my-certificates") ?? throw new InvalidOperationException("Invalid response.");
        return certificates.Where(r => r.LevelCalibrationPermission).ToList();
    }

    public async Task<SignLevelCalibrationResponseWithSensorCert> SignRegisterLevelCalibration(
          string sensorSn
        , string sensorMcuId
        , LevelCalibrationData calibration
        , Guid calibratorId
        , int certificateNumber
        , string calibratorDevice
        )
    {
        // The constructor takes calibratorDevice before certificateNumber, the reverse of this
        // method's parameter order.
        var request = new SignLevelCalibrationRequest(sensorSn, sensorMcuId, calibration, calibratorId, calibratorDevice, certificateNumber);
        var response = await this.GetClient().PostAsJsonAsync("api/devices/sign-register-level-calibration", request);

        if (response is null)
        {
            throw new InvalidOperationException("Invalid response.");
        }

        // A non-success status throws before the body is read, so an error body that is not JSON
        // cannot hide it.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<SignLevelCalibrationResponseWithSensorCert>();

        // A JSON null body parses to null even after a success status.
        if (result is null)
        {
            throw new InvalidOperationException("Unable to parse response.");
        }

        return result;
    }
}
