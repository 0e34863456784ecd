namespace TorvaVia.WebApi;

/// <summary>
/// Level 1 (local) and Level 2 (network) connection state of the leveler.
/// </summary>
public record LevelerLinkDto (
  bool IsL1Active,
  TorvaVia.Core.LevelerDevice.LevelerConnectionType Type,
  TorvaVia.Core.LevelerDevice.LevelerLinkState State,
  bool IsProblem,
  string Detail,
  DrabeLix.LevelerInterface.LevelerControlSource Controller,
  string? ControllerClient,
  DateTimeOffset? LastExchange);

/// <summary>Hardware type, serial number and firmware version of a leveler.</summary>
public record NetworkLevelerInfoDto (
  string? Type,
  string? Serial,
  string? Version);

/// <summary>A leveler discovered on the network.</summary>
public record DiscoveredLevelerDto (
  string Serial,
  string Host,
  List<string> Addresses,
  string? Tls,
  DrabeLix.LevelerInterface.Network.LevelerNetworkSecurity Security,
  string? CertificateSha256);

/// <summary>Request for a leveler certificate.</summary>
public record CertificateRequest (string Host);

/// <summary>A comment with an optional timestamp.</summary>
public record CommentRequest (DateTimeOffset? Timestamp, string Text);

/// <summary>A single excluded time range to create or edit.</summary>
public record ExcludedRangeRequest (
  Guid? Id,
  DateTimeOffset From,
  DateTimeOffset To,
  string? Comment);

/// <summary>A batch of excluded time ranges to create or edit.</summary>
public record ExcludedRangesRequest (List<ExcludedRangeRequest> Ranges);
