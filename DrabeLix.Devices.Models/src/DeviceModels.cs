/*
 * Plain data types for device registrations, calibrator certificates, the request and response for
 * signing device info, and calibrator application status. None of them holds logic, so any rules
 * on their values are enforced outside these types.
 */
namespace DrabeLix.Devices.Models;

public class DeviceRegistration
{
    public Guid Id { get; set; }
    public string OwnerUserId { get; set; }
    public Guid? OwnerOrganizationId { get; set; }
    public string EmailAddress { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CompanyName { get; set; }
    public string AddressLine1 { get; set; }
    public string AddressLine2 { get; set; }
    public string ZipCity { get; set; }
    public string Country { get; set; }
    /// <summary>
    /// SerialNumber starts as an empty string rather than null, unlike the other string properties
    /// of this class.
    /// </summary>
    public string SerialNumber { get; set; } = "";
    public DateTimeOffset RegistrationDateUTC { get; set; }
    /// <summary>
    /// A nullable date, so it can stay unset.
    /// </summary>
    public DateTimeOffset? UnregistrationDateUTC { get; set; }
}


public record CertificateInfo(
    Guid CalibratorId,
    string CalibratorName,
    int CertificateNumber,
    DateTime ValidFrom,
    DateTime ValidTo,
    bool VendorPermission,
    bool LevelCalibrationPermission,
    string LastUsedCalibratorDevice
);

public record SignSetDeviceInfoRequest(
    string SensorSn,
    string SensorMcuId,
    string HardwareRevisionId,
    int BatchNumber,
    int InputConfiguration,
    DateTime QcDate,
    Guid CalibratorId,
    int CertificateNumber
);

public record SignSetDeviceInfoResponse(
    string SignatureBase64,
    string CalibratorCertificatePem);

/// <summary>
/// The explicit numeric values fix each status's underlying integer, so reordering the members does
/// not change those values.
/// </summary>
public enum CalibratorApplicationStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}
