/*
 * Positional record for one calibrator application row; organization, reviewer and review date are
 * nullable.
 */
namespace DrabeLix.Devices.Models;

public record CalibratorApplicationListItem(
    Guid Id,
    DateTime ApplicationDateUtc,
    CalibratorApplicationStatus Status,
    string? OrganizationDisplayName,
    string CalibrationEquipment,
    string? ReviewedByUserId,
    DateTime? ReviewDateUtc);
