/*
 * Declares the records the web API exchanges when editing a measurement: its name, day boundary,
 * offsets and cloud uplink flag, its value profile, and the leveler connection and settings.
 */
using TorvaVia.Core.LevelerDevice;
using DrabeLix.LevelerInterface.Network;

namespace TorvaVia.WebApi;

public record CreatedDto(Guid Id);

public record LevelerConnectionDto(
  LevelerConnectionType Type,
  string Host,
  string ApiKey,
  LevelerNetworkSecurity Security,
  string CertificateSha256);

public record LevelerConfigDto(LevelerConnectionDto Connection, LevelerSettingsDto Settings);

public record UpdateMeasurementRequest(string Name, string DayBoundary, OffsetsDto Offsets, bool EnableCloudUplink);

public record ValueProfileRequest(Guid? SelectedValueProfileTemplate, ValueProfileDto ValueProfile);

/// <summary>
/// Matches LevelerConfigDto plus three nullable decimals, one per dB A, C and Z weighting, so a
/// request may leave any of them out.
/// </summary>
public record LevelerConfigRequest(
  LevelerConnectionDto Connection,
  LevelerSettingsDto Settings,
  decimal? LineOffsetCapturedAtDbA,
  decimal? LineOffsetCapturedAtDbC,
  decimal? LineOffsetCapturedAtDbZ);
