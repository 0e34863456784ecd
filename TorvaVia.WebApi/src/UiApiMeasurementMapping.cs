/*
 * Converts measurement, day, event, uplink, sensor and leveler models into the DTO records the web
 * API returns, as extension methods on each model type. Day bundles combine several of these
 * helpers: the series, per-interval flag names, signature verification blocks and chart blocks.
 * Chart blocks come from two sources, failed or expired-certificate signature blocks and
 * state-based slices of each recording's intervals. Each event DTO is built per subtype and then
 * gets the shared origin attached.
 */
using PelroLix;
using TorvaVia.Core.Analysis;
using TorvaVia.Core.Models;
using DrabeLix.SensorInterface;

namespace TorvaVia.WebApi;

internal static class UiApiMeasurementMapping
{
  /// <summary>
  /// When no signature verification info exists, the day is reported as all signatures OK and not
  /// signed with an invalid certificate.
  /// </summary>
  public static DaySummaryDto ToDto(this MeasurementDaySummary d) =>
    new(
      Day: d.Day,
      MaxValues: [.. d.MaxValues.Select(v => new DayValueDto(v.ValueSpecWithLimit.ToDto(), v.Value, v.WarningState, v.AllExcluded))],
      AllSignaturesOk: d.SignatureVerificationInfo?.AllSignaturesOk ?? true,
      SignedWithInvalidCertificate: d.SignatureVerificationInfo?.SignedWithInvalidCertificate ?? false
  );

  public static MeasurementDto ToDto(this MeasurementMeta m)
  {
    return new MeasurementDto(
    Id: m.Id,
    Name: m.Name,
    DayBoundary: m.DayBoundary.ToString("HH:mm"),
    IsCompleted: m.IsCompleted,
    CompletionDate: m.CompletionDate,
    EnableCloudUplink: m.EnableCloudUplink,
    ValueProfile: m.ValueProfile?.ToDto(),
    Offsets: m.Offsets.ToDto(),
    HasRecordings: m.Recordings.Count > 0,
    SelectedValueProfileTemplate: m.SelectedValueProfileTemplate == Guid.Empty ? null : m.SelectedValueProfileTemplate,
    ExcludedRanges: [.. m.ExcludedRanges.Select(r => new ExcludedRangeDto(r.Id, r.From, r.To, r.Comment))]
    );
  }

  public static OffsetsDto ToDto(this Offsets o) =>
    new(o.DbA, o.DbC, o.DbZ);

  public static LevelerSettingsDto ToDto(this LevelerSettings s) =>
    new(
      LimitValueDbA: s.LimitValueDbA,
      LimitValueDbC: s.LimitValueDbC,
      LimitValueDbZ: s.LimitValueDbZ,
      LineOffsetDbA: s.LineOffsetDbA,
      LineOffsetDbC: s.LineOffsetDbC,
      LineOffsetDbZ: s.LineOffsetDbZ,
      Mode: s.Mode
    );

  /// <summary>
  /// Returns the name of every set flag except Ok, with its first letter lowercased. For example,
  /// Clip | Low gives ["clip", "low"], and "VoltageTooLow" becomes "voltageTooLow".
  /// </summary>
  public static List<string> FlagNames(this StateFlags flags) =>
    [.. Enum.GetValues<StateFlags>()
       .Where(f => f != StateFlags.Ok && flags.HasFlag(f))
       .Select(f => char.ToLowerInvariant(f.ToString()[0]) + f.ToString()[1..])];

  public static DayBundleDto ToDto(this MeasurementDayBundle bundle, DateOnly day)
  {
    // The series is taken from the day-series DTO built for the same day. LevelingStats stays null
    // when the bundle has no leveling statistics.
    return new DayBundleDto(
      Day: day,
      Series: bundle.ToDaySeriesDto(day).Series,
      Blocks: ChartBlocks(bundle),
      LevelingStats: bundle.LevelingStatistics?.Select(ToDto).ToList(),
      Intervals: [.. bundle.SensorIntervals.Select(i => new IntervalSummaryDto(
          i.IntervalTo, i.SecondsIntegrated, i.State.FlagNames()))],
      Verification: bundle.IntervalVerificationResult
        .Select(b => new VerificationBlockDto(b.BlockFrom, b.BlockTo, b.IntervalsInBlock, b.SignatureOk, b.SignedWithExpiredCerificate))
        .ToList(),
      Recordings: bundle.Recordings.Select(r => new RecordingDto(r.Id, r.From, r.To, r.SensorSerialNumber)).ToList());
  }

  public static IntervalDto ToDto(this TorvaVia.Core.Models.Interval i) =>
    new(i.IntervalTo, i.SecondsIntegrated, i.State.FlagNames(),
      i.LeqA, i.LeqC, i.LeqZ, i.MaxFA, i.MaxFC, i.MaxFZ, i.LeqSpectrum, i.MaxFSpectrum);

  private static LevelingStatsDto ToDto(LevelingStatistics s) => new(
    s.StatisticsTo, s.LineLevelLeq, s.GainReductionMean, s.GainReductionMin, s.GainReductionMax, s.LineCorrelationMean, s.LineCorrelationMin, s.LineCorrelationMax, ToDto(s.StatsA), ToDto(s.StatsC), ToDto(s.StatsZ));

  /// <summary>
  /// A missing circuit maps to null, so an absent A, C or Z circuit leaves that slot null in the
  /// stats DTO.
  /// </summary>
  private static LevelingCircuitDto? ToDto(LevelingStatisticsCircuit? c) =>
    c is null ? null : new LevelingCircuitDto(c.LineLevelLeq, c.LineLevelMin, c.LineLevelMax,
        c.LineFenledexCorrelationMean, c.LineFenledexCorrelationMin, c.LineFenledexCorrelationMax);

  /// <summary>
  /// The lowercased member names are the block type strings the chart receives: "ok", "warning",
  /// "error" and "low".
  /// </summary>
  private enum ChartBlockType { Ok, Warning, Error, Low }

  private static List<ChartBlockDto> ChartBlocks(MeasurementDayBundle bundle)
  {
    // Only blocks whose signature failed or whose certificate had expired are added. A block with
    // both problems becomes "error", because a failed signature is checked first.
    List<ChartBlockDto> blocks = [.. bundle.IntervalVerificationResult
      .Where(b => !b.SignatureOk || b.SignedWithExpiredCerificate)
      .Select(b => new ChartBlockDto(b.BlockFrom, b.BlockTo, !b.SignatureOk ? "error" : "warning"))];

    // Signature blocks come first in the list, followed by the state blocks of each recording. The
    // intervals for a recording are sliced using its ChartBlockType cast to int, and that number
    // is cast back to name the block.
    foreach (var rec in bundle.Recordings.FixupRecordingBounds())
    {
      blocks.AddRange(
        bundle.SensorIntervals
          .FilterForRecording(rec)
          .SliceIntervals(i => (int)BlockTypeFor(i.State))
          .Select(b => new ChartBlockDto(b.From, b.To, ((ChartBlockType)b.Criterion).ToString().ToLowerInvariant())));
    }

    return blocks;
  }

  /// <summary>
  /// Voltage, temperature and clip problems take precedence over Low, so Low | Clip gives Warning.
  /// This method never returns Error; that type comes only from signature blocks.
  /// </summary>
  private static ChartBlockType BlockTypeFor(StateFlags flags)
  {
    if (flags.HasFlag(StateFlags.VoltageTooLow) ||
        flags.HasFlag(StateFlags.TemperatureTooHigh) ||
        flags.HasFlag(StateFlags.Clip))
      return ChartBlockType.Warning;

    if (flags.HasFlag(StateFlags.Low))
      return ChartBlockType.Low;

    return ChartBlockType.Ok;
  }

  /// <summary>
  /// Each known event subtype fills only its own optional fields. Any other event type keeps just
  /// the timestamp and event type.
  /// </summary>
  public static EventDto ToDto(this Event e) => e switch
  {
    RecordingStartedEvent ev => new EventDto(e.Timestamp, e.EventType, Reason: ev.Reason.ToString()),
    RecordingStoppedEvent ev => new EventDto(e.Timestamp, e.EventType, Reason: ev.Reason.ToString()),
    OffsetChangedEvent ev => new EventDto(e.Timestamp, e.EventType, NewOffsets: ev.New.ToDto(), OldOffsets: ev.Old.ToDto()),
    ValueProfileChangedEvent ev => new EventDto(e.Timestamp, e.EventType, NewValueProfile: UiApiMapping.ToDto(ev.New), OldValueProfile: UiApiMapping.ToDto(ev.Old)),
    LevelerSettingsChangedEvent ev => new EventDto(e.Timestamp, e.EventType, NewLevelerSettings: ev.New?.ToDto(), OldLevelerSettings: ev.Old?.ToDto(),
      LineOffsetCapturedAtDbA: ev.LineOffsetCapturedAtDbA, LineOffsetCapturedAtDbC: ev.LineOffsetCapturedAtDbC, LineOffsetCapturedAtDbZ: ev.LineOffsetCapturedAtDbZ),
    UserEvent ev => new EventDto(e.Timestamp, e.EventType, Text: ev.Text),
    LevelerBypassChangedEvent ev => new EventDto(e.Timestamp, e.EventType, Bypass: ev.Bypass),
    ExcludedRangesChangedEvent ev => new EventDto(e.Timestamp, e.EventType,
      OldExcludedRanges: [.. ev.Old.Select(x => new ExcludedRangeDto(x.Id, x.From, x.To, x.Comment))],
      NewExcludedRanges: [.. ev.New.Select(x => new ExcludedRangeDto(x.Id, x.From, x.To, x.Comment))]),
    _ => new EventDto(e.Timestamp, e.EventType)
  } with
  {
    // The with expression runs on every switch result, so all event types carry their origin, or
    // null when there is none.
    Origin = e.Origin is null ? null : new EventOriginDto(e.Origin.Kind, e.Origin.UserName)
  };

  public static UplinkDto ToDto(this TorvaVia.Core.Uplink.IUplinkStatus status, Guid measurementId)
  {
    // If the measurement has no status entry, every pending count is reported as 0 and the meta
    // sync flag as false, while the connection state is still reported.
    var entry = status.GetStatusEntry(measurementId);
    return new UplinkDto(
      ConnectionState: status.ConnectionState.ToString().ToLowerInvariant(),
      PendingIntervals: entry?.PendingIntervals ?? 0,
      PendingEvents: entry?.PendingEvents ?? 0,
      PendingLevelingStats: entry?.PendingLevelingStats ?? 0,
      MeasurementMetaSyncPending: entry?.MeasurementMetaSyncPending ?? false,
      RecordingSyncsPending: entry?.RecordingSyncsPending ?? 0);
  }

  /// <summary>
  /// The filter counts as enabled for any mode other than OFF. The exact mode is sent separately as
  /// its API string.
  /// </summary>
  public static SensorDto ToDto(this TorvaVia.Core.ExtendedSensorInformation s) => new(
    Name: s.Name,
    SerialNumber: s.SerialNumber,
    FirmwareVersion: s.FirmwareVersion,
    WeatherProtectionFilterEnabled: s.WeatherProtectionFilterMode != WPFilterModes.OFF,
    CalibrationValid: s.CalibrationValid,
    SensorCertExpiry: s.SensorCertExpiry,
    HardwareRevision: s.HardwareRevision,
    McuUid: s.McuUid,
    QcDate: s.QcDate,
    QcBy: s.QcBy,
    CalibrationDate: s.CalibrationDate,
    CalibratedBy: s.CalibratedBy,
    CalibratedFor: s.CalibratedFor,
    CalibratedGain: s.CalibratedGain,
    CapsuleType: s.CapsuleType,
    WeatherProtectionFilterMode: UiApiDeviceMapping.ToApiString(s.WeatherProtectionFilterMode),
    SupportsWeatherProtectionFilterModes: s.SupportsWeatherProtectionFilterModes
  );

  public static LevelerDeviceDto ToDto(this TorvaVia.Core.LevelerDevice.LevelerDeviceInfo l) => new(
    l.Name, l.SerialNumber, l.Type, l.FirmwareVersion
  );
}
