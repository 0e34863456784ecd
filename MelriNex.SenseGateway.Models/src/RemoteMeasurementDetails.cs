/*
 * Positional record of a measurement's settings, with value-based equality; ExcludedRanges is
 * optional and defaults to null rather than an empty list.
 */
using PelroLix;

namespace MelriNex.SenseGateway.Models;

public record RemoteMeasurementDetails(
    Guid Id,
    string Name,
    bool IsCompleted,
    bool IsActive,
    bool UplinkEnabled,
    TimeOnly DayBoundary,
    Offsets Offsets,
    LevelerSettings LevelerSettings,
    Guid ValueProfileTemplateId,
    ValueProfile ValueProfile,
    List<ExcludedRangeModel>? ExcludedRanges = null);
