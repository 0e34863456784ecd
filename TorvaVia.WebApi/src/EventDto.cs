using PelroLix;

namespace TorvaVia.WebApi;

/// <summary>
/// Discrete log entry. The <c>Type</c> discriminator tells the consumer which of the
/// other fields are populated (others are null).
/// </summary>
public record EventDto(
    DateTimeOffset Timestamp,
    EventType Type,
    string? Reason = null,
    OffsetsDto? OldOffsets = null,
    OffsetsDto? NewOffsets = null,
    ValueProfileDto? OldValueProfile = null,
    ValueProfileDto? NewValueProfile = null,
    LevelerSettingsDto? OldLevelerSettings = null,
    LevelerSettingsDto? NewLevelerSettings = null,
    decimal? LineOffsetCapturedAtDbA = null,
    decimal? LineOffsetCapturedAtDbC = null,
    decimal? LineOffsetCapturedAtDbZ = null,
    string? Text = null,
    bool? Bypass = null,
    List<ExcludedRangeDto>? OldExcludedRanges = null,
    List<ExcludedRangeDto>? NewExcludedRanges = null,
    EventOriginDto? Origin = null);
