/*
 * Records carrying the data of remote commands and measurement listings, compared by value; four
 * of the five command payloads name their target measurement by Guid.
 */
namespace MelriNex.SenseGateway.Models
{
    /// <summary>
    /// Timestamp and Text are both nullable, so a comment payload may arrive without either.
    /// </summary>
    public record RemoteAddCommentPayload(Guid MeasurementId, DateTimeOffset? Timestamp, string? Text);

    public record RemoteSetExcludedRangesPayload(Guid MeasurementId, List<ExcludedRangeModel> Ranges);

    public record RemoteUpdateValueProfilePayload(Guid MeasurementId, Guid ValueProfileTemplateId, ValueProfile ValueProfile);

    public record RemoteMeasurementListItem(Guid Id, string? Name, bool IsCompleted, bool IsActive, bool UplinkEnabled);

    /// <summary>
    /// The three captured offsets are nullable independently of one another.
    /// </summary>
    public record RemoteUpdateLevelerSettingsPayload(Guid MeasurementId, PelroLix.LevelerSettings Settings, decimal? LineOffsetCapturedAtDbA, decimal? LineOffsetCapturedAtDbC, decimal? LineOffsetCapturedAtDbZ);

    /// <summary>
    /// Unlike the other payloads, this carries no measurement Guid.
    /// </summary>
    public record RemoteSetLevelerBypassPayload(bool Bypass);
}
