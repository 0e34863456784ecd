/*
 * Applies user commands to stored measurements by loading the measurement's metadata, changing it,
 * saving it, and usually appending an event that records the change. Commands that alter the day
 * boundary, excluded ranges or value profile recalculate day overviews afterwards. When a
 * measurement has cloud uplink enabled, the result is pushed to the uplink. Offset and
 * leveler-setting changes reinitialize the leveler, and connection changes reconfigure the leveler
 * link. Completing or deleting a measurement detaches it from the sound level meter if it is
 * current, and turns off autonomous mode when that mode is tied to it.
 */
namespace TorvaVia.Core;

using System.Linq;
using System.Threading.Tasks;
using PelroLix;

using TorvaVia.Core.Leveler;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Models;
using TorvaVia.Core.Uplink;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.ValueProfiles;

using ObraTo;

/// <summary>
/// Core: measurement commands
/// </summary>
class MeasurementCommands(IMeasurementStore measurementStore,
                          IEventStore eventStore,
                          IMeasurementAnalysis measurementAnalysis,
                          ISoundLevelMeter soundLevelMeter,
                          ILeveler leveler,
                          ILevelerLink levelerLink,
                          IUplink uplink,
                          IUserPreferencesStore userPreferencesStore)
  : IMeasurementCommands
{
  public async Task Create(MeasurementMeta measurement)
  {
    await measurementStore.CreateMeasurement(measurement);
    // The creation event is added only after the store call returns, so a failed create writes no
    // event.
    await eventStore.AddEvent(measurement.Id, new Event(WallClock.Now, -1, EventType.MeasurementCreated));
  }

  public async Task Update(Guid id, MeasurementUpdate update)
  {
    MeasurementMeta measurement = await Load(id);
    // The old day boundary and offsets are captured before the assignments below overwrite them;
    // comparing afterwards would always find them equal.
    bool dayBoundaryChanged = measurement.DayBoundary != update.DayBoundary;
    Offsets oldOffsets = measurement.Offsets;
    measurement.Name = update.Name;
    measurement.DayBoundary = update.DayBoundary;
    measurement.Offsets = update.Offsets;
    measurement.EnableCloudUplink = update.EnableCloudUplink;
    await measurementStore.UpdateMeasurement(measurement);
    if (dayBoundaryChanged)
    {
      // Recalculation runs only after the new boundary has been saved.
      await measurementAnalysis.RecalculateDayOverviews(id);
    }

    // Unlike UpdateOffsets, a changed offset here is recorded as an event but does not
    // reinitialize the leveler.
    if (oldOffsets != update.Offsets)
    {
      await eventStore.AddEvent(id,
                                new OffsetChangedEvent(WallClock.Now,
                                                       -1,
                                                       oldOffsets,
                                                       update.Offsets));
    }
    if (measurement.EnableCloudUplink)
    {
      await uplink.SyncMeasurement(measurement);
    }
    else
    {
      // With uplink switched off, the measurement's pending uplink items are removed instead of
      // being synced.
      await uplink.RemoveMeasurementPendingUplinkItems(id);
    }
  }

  public async Task AddComment(Guid id, DateTimeOffset timestamp, string text)
  {
    // The loaded value is discarded; the call only makes an unknown id throw before any event is
    // written.
    await Load(id);
    await eventStore.AddEvent(id, new UserEvent(timestamp,
                                                -1,
                                                text.Trim()));
  }

  public async Task UpdateExcludedRanges(Guid id, IReadOnlyList<ExcludedRange> ranges)
  {
    MeasurementMeta measurement = await Load(id);
    // Ranges are brought into one form before comparison: times become local, blank comments
    // become null, other comments are trimmed, and the list is sorted by From. For example,
    // submitting ranges starting at 10:00 and 08:00 in that order equals a stored list starting at
    // 08:00 and then 10:00.
    var normalized = ranges
        .Select(r => r with
                     {
                       From = r.From.ToLocalTime(),
                       To = r.To.ToLocalTime(),
                       Comment = string.IsNullOrWhiteSpace(r.Comment)
                         ? null
                         : r.Comment.Trim()
                     })
        .OrderBy(r => r.From)
        .ToList();

    // SequenceEqual compares element by element, so a resubmitted but unchanged list saves
    // nothing, adds no event and triggers no recalculation.
    if (measurement.ExcludedRanges.SequenceEqual(normalized))
    {
      return;
    }

    var old = measurement.ExcludedRanges;
    measurement.ExcludedRanges = normalized;
    await measurementStore.UpdateMeasurement(measurement);
    DateTimeOffset now = WallClock.Now;
    // The event time is clamped to the completion date: a measurement completed yesterday and
    // edited today gets its event stamped with yesterday's completion time.
    DateTimeOffset eventTime = measurement.CompletionDate is { } completion && completion < now
      ? completion
      : now;
    // old still refers to the previous list, because the property was reassigned rather than
    // mutated, and ToList copies it into the event.
    await eventStore.AddEvent(id,
                              new ExcludedRangesChangedEvent(eventTime,
                                                             -1,
                                                             old.ToList(),
                                                             normalized));
    await measurementAnalysis.RecalculateDayOverviews(id);
    await SyncIfUplinked(measurement);
  }

  public async Task UpdateOffsets(Guid id, Offsets offsets)
  {
    MeasurementMeta measurement = await Load(id);
    // Unchanged offsets return early, so no event, save or leveler reinitialization happens.
    if (measurement.Offsets == offsets)
    {
      return;
    }

    // The event is appended before the save and reads the previous offsets from the loaded
    // measurement, before the assignment below replaces them.
    await eventStore.AddEvent(id,
                              new OffsetChangedEvent(WallClock.Now,
                                                     -1,
                                                     measurement.Offsets,
                                                     offsets));
    measurement.Offsets = offsets;
    await measurementStore.UpdateMeasurement(measurement);
    // The leveler is reinitialized only after the new offsets have been persisted.
    await leveler.ReinitializeAfterConfigChange();
    if (measurement.EnableCloudUplink)
    {
      await uplink.SyncMeasurement(measurement);
    }
  }

  public async Task UpdateValueProfile(Guid id,
                                       Guid selectedValueProfileTemplate,
                                       ValueProfile valueProfile)
  {
    MeasurementMeta measurement = await Load(id);
    ValueProfile? oldValueProfile = measurement.ValueProfile;
    // Profiles count as equal when their normalized value lists hold the same entries in any
    // order.
    bool valueProfileChanged = !AreEquivalent(oldValueProfile, valueProfile);
    // Overviews are only recalculated when there are recordings they could be derived from.
    bool dayOverviewsNeedRecalculation = valueProfileChanged && measurement.Recordings.Any();

    measurement.SelectedValueProfileTemplate = selectedValueProfileTemplate;
    measurement.ValueProfile = valueProfile;
    await measurementStore.UpdateMeasurement(measurement);
    // The template selection is saved even when the profile itself is unchanged.
    if (dayOverviewsNeedRecalculation)
    {
      await measurementAnalysis.RecalculateDayOverviews(id);
    }
    if (valueProfileChanged)
    {
      // A null profile on either side is logged as an empty ValueProfile, so the event never
      // carries null.
      await eventStore.AddEvent(id,
                                new ValueProfileChangedEvent(WallClock.Now,
                                                             -1,
                                                             Normalize(oldValueProfile) ?? new ValueProfile(),
                                                             Normalize(valueProfile) ?? new ValueProfile()));
    }
    await SyncIfUplinked(measurement);
  }

  public async Task UpdateLevelerConnection(Guid id, LevelerConnectionSettings? connection)
  {
    MeasurementMeta measurement = await Load(id);
    if (measurement.LevelerConnection == connection)
    {
      return;
    }
    measurement.LevelerConnection = connection;
    await measurementStore.UpdateMeasurement(measurement);
    // A connection change writes no event; it only reconfigures the leveler link.
    await levelerLink.Reconfigure();
  }

  public async Task UpdateLevelerSettings(Guid id,
                                          LevelerSettings settings,
                                          decimal? lineOffsetCapturedAtDbA,
                                          decimal? lineOffsetCapturedAtDbC,
                                          decimal? lineOffsetCapturedAtDbZ)
  {
    MeasurementMeta measurement = await Load(id);
    if (measurement.LevelerSettings == settings)
    {
      return;
    }
    // The line offsets captured at the A, C and Z weightings come from the caller and are stored
    // only in the event, not on the measurement.
    await eventStore.AddEvent(id,
                              new LevelerSettingsChangedEvent(WallClock.Now,
                                                              -1,
                                                              measurement.LevelerSettings,
                                                              settings,
                                                              lineOffsetCapturedAtDbA,
                                                              lineOffsetCapturedAtDbC,
                                                              lineOffsetCapturedAtDbZ));
    measurement.LevelerSettings = settings;
    await measurementStore.UpdateMeasurement(measurement);
    await leveler.ReinitializeAfterConfigChange();
    if (measurement.EnableCloudUplink)
    {
      await uplink.SyncMeasurement(measurement);
    }
  }

  public async Task Activate(Guid id)
  {
    await soundLevelMeter.SetCurrentMeasurement(id);
    // The measurement is read back from the meter rather than loaded from the store. Syncing here
    // also requires the uplink itself to be enabled, which no other command checks.
    MeasurementMeta? current = soundLevelMeter.CurrentMeasurement;
    if (current is { EnableCloudUplink: true } && uplink.Enabled)
    {
      await uplink.SyncMeasurement(current);
    }
  }

  public async Task Complete(Guid id)
  {
    // The measurement is detached from the meter before it is marked complete.
    if (soundLevelMeter.CurrentMeasurement?.Id == id)
    {
      await soundLevelMeter.SetCurrentMeasurement(null);
    }

    MeasurementMeta measurement = await Load(id);
    measurement.Complete(WallClock.Now);
    await measurementStore.UpdateMeasurement(measurement);
    await SwitchOffAutonomousModeFor(id);
    await eventStore.AddEvent(id, new Event(WallClock.Now, -1, EventType.MeasurementClosed));
    await SyncIfUplinked(measurement);
  }

  public async Task Reopen(Guid id)
  {
    MeasurementMeta measurement = await Load(id);
    measurement.Reopen();
    await measurementStore.UpdateMeasurement(measurement);
    await eventStore.AddEvent(id, new Event(WallClock.Now,
                                            -1,
                                            EventType.MeasurementReopened));
    await SyncIfUplinked(measurement);
  }

  public async Task Delete(Guid id)
  {
    if (soundLevelMeter.CurrentMeasurement?.Id == id)
    {
      await soundLevelMeter.SetCurrentMeasurement(null);
    }

    await measurementStore.DeleteMeasurement(id);
    await SwitchOffAutonomousModeFor(id);
  }

  /// <summary>
  /// Preferences are saved only when autonomous mode is bound to this measurement id; otherwise
  /// they are left untouched.
  /// </summary>
  private async Task SwitchOffAutonomousModeFor(Guid id)
  {
    UserPreferences preferences = await userPreferencesStore.GetUserPreferences();
    if (preferences.AutonomousModeMeasurementId != id)
    {
      return;
    }
    preferences.AutonomousMode = UserPreferences.AutonomousModes.Off;
    preferences.AutonomousModeMeasurementId = null;
    await userPreferencesStore.SaveUserPreferences(preferences);
  }

  public async Task Import(Guid id,
                           Stream file)
  {
    // A current measurement may be replaced only while the meter is stopped.
    bool isCurrent = soundLevelMeter.CurrentMeasurement?.Id == id;
    if (isCurrent
        && soundLevelMeter.State != Meter.RecordingState.Stopped)
    {
      throw new InvalidOperationException("Unable to replace the running measurement.");
    }

    await measurementStore.ImportMeasurement(id, file);
    if (isCurrent)
    {
      MeasurementMeta imported = await Load(id);
      // After the import, the meter is pointed at the re-imported measurement again if it is still
      // open; if the imported data is completed, the current measurement is cleared.
      await soundLevelMeter.SetCurrentMeasurement(imported is { IsCompleted: false } ? id : null);
    }
  }

  private async Task SyncIfUplinked(MeasurementMeta measurement)
  {
    if (measurement.EnableCloudUplink)
    {
      await uplink.SyncMeasurement(measurement);
    }
  }

  /// <summary>
  /// Every command that loads a measurement throws InvalidOperationException for an unknown id.
  /// </summary>
  private async Task<MeasurementMeta> Load(Guid id) =>
    await measurementStore.GetMeasurement(id)
    ?? throw new InvalidOperationException($"Measurement {id} not found.");

  internal static bool AreEquivalent(ValueProfile? a, ValueProfile? b)
  {
    // Two nulls are equivalent; exactly one null is not.
    if (a == null || b == null)
    {
      return a == null && b == null;
    }

    var aValues = Normalize(a)!.Values!;
    var bValues = Normalize(b)!.Values!;
    // With equal counts, each entry of b must be found in a by its equality; for example [x, y]
    // and [y, x] are equivalent.
    return aValues.Count == bValues.Count && bValues.All(aValues.Contains);
  }

  private static ValueProfile? Normalize(ValueProfile? profile)
  {
    // Each ValueSpec string is passed through ValueSpec.FromString and back to text, so
    // comparisons and events use that round-tripped form instead of the raw input.
    return profile == null
             ? null
             : new ValueProfile(profile.Values!.Select(v => v with { ValueSpec = ValueSpec.FromString(v.ValueSpec).ToString() }).ToList());
  }
}
