using System.IO.Abstractions;
using TorvaVia.Core.LiveScreens;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.ValueProfiles;

namespace TorvaVia.Core.Store;

/// <summary>
/// Brings the local store up to date at startup: folders, built-in templates and live screens, then
/// the exit PIN migration.
/// </summary>
public class StoreInitializer: IStoreInitializer
{
    private readonly IFileSystem _fileSystem;
    private readonly IValueProfileTemplateStore _valueProfileTemplateStore;
    private readonly ILiveScreenConfigurationStore _liveScreenConfigurationStore;
    private readonly IMeasurementStore _measurementStore;
    private readonly IUserPreferencesStore _userPreferencesStore;

    public StoreInitializer(IFileSystem fileSystem, IValueProfileTemplateStore valueProfileTemplateStore,
        ILiveScreenConfigurationStore liveScreenConfigurationStore, IMeasurementStore measurementStore,
        IUserPreferencesStore userPreferencesStore)
    {
        _fileSystem = fileSystem;
        _valueProfileTemplateStore = valueProfileTemplateStore;
        _liveScreenConfigurationStore = liveScreenConfigurationStore;
        _measurementStore = measurementStore;
        _userPreferencesStore = userPreferencesStore;
    }

    public async Task Initialize()
    {
        // Both folders must exist before any store reads or writes its JSON file.
        _fileSystem.Directory.Ensure(FileSystemPaths.TorvaViaAppDataBasePath);
        _fileSystem.Directory.Ensure(FileSystemPaths.MeasurementsBasePath);
        // init default value profile templates
        var defaultValueProfileTemplates = Defaults.ValueProfileTemplates();
        
        // Existing built-in templates are overwritten with the shipped definition on every
        // startup, so local edits to them do not survive.
        foreach (var defaultValueProfileTemplate in defaultValueProfileTemplates)
        {
            var existing =
                await _valueProfileTemplateStore.GetValueProfileTemplate(defaultValueProfileTemplate.Id);
            if (existing == null)
            {
                // New profile, that was not in the Store. Create
                await _valueProfileTemplateStore.CreateValueProfileTemplate(defaultValueProfileTemplate);
            }
            else
            {
                // Update to add additional statistics if necessary.
                await _valueProfileTemplateStore.UpdateValueProfileTemplate(defaultValueProfileTemplate);
            }
        }
        
        // init default live screens
        var defaultLiveScreens = Defaults.LiveScreens();
        foreach (var defaultLiveScreen in defaultLiveScreens)
        {
            var existing = await _liveScreenConfigurationStore.GetLiveScreenConfigurationById(defaultLiveScreen.Id);
            if (existing == null)
            {
                // New live screen, that was not in the Store. Create
                await _liveScreenConfigurationStore.CreateLiveScreenConfiguration(defaultLiveScreen);
            }
            else
            {
                // Update the stored built-in live screen.
                await _liveScreenConfigurationStore.UpdateLiveScreenConfiguration(defaultLiveScreen);
            }
        }

        // Only built-in screens whose Id is no longer shipped are removed; screens with IsBuiltIn
        // false are never deleted here.
        var deleteLiveScreens = (
            (await _liveScreenConfigurationStore.GetLiveScreenConfigurations())
            ?? new List<LiveScreenConfiguration>())
            .Where(ls => ls.IsBuiltIn && defaultLiveScreens.All(dls => dls.Id != ls.Id)).ToList();
        foreach (var liveScreen in deleteLiveScreens)
        {
            await _liveScreenConfigurationStore.DeleteLiveScreenConfiguration(liveScreen.Id);
        }

        // Migrate per-measurement LiveScreenExitPin values to the single global PIN.
        // This block runs on every startup; typically a no-op after the first run.
        await MigrateLiveScreenExitPins();
    }

    // Moves any non-empty LiveScreenExitPin from MeasurementMeta files
    // into the global UserPreferences.OperatorPin (only if none is set yet), then clears each per-measurement value.
    // Prefers the MeasurementMeta matching AutonomousModeMeasurementId; falls back to the one with
    // the latest recording start if that is not found. Idempotent — safe to call on every startup.
    internal async Task MigrateLiveScreenExitPins()
    {
        var measurementsList = await _measurementStore.GetMeasurementsList();
        var measurementsWithPin = (measurementsList ?? new List<TorvaVia.Core.Models.MeasurementMeta>())
            .Where(m => !string.IsNullOrEmpty(m.LiveScreenExitPin))
            .ToList();

        // Nothing to migrate, so preferences are neither loaded nor saved.
        if (measurementsWithPin.Count == 0) return;

        var prefs = await _userPreferencesStore.GetUserPreferences();

        // Only adopt a measurement PIN when no global PIN is set yet.
        if (string.IsNullOrEmpty(prefs.OperatorPin))
        {
            // Prefer the measurement used for autonomous mode.
            var chosen = measurementsWithPin
                .FirstOrDefault(m => m.Id == prefs.AutonomousModeMeasurementId)
                ?? measurementsWithPin
                    .MaxBy(m => m.Recordings.Count == 0 ? DateTimeOffset.MinValue : m.Recordings.Max(r => r.From))!;

            // An existing global PIN is never overwritten; measurement PINs are then discarded
            // without being adopted.
            prefs.OperatorPin = chosen.LiveScreenExitPin;
            await _userPreferencesStore.SaveUserPreferences(prefs);
        }

        // Cleared after the global PIN is saved, so a failure in between leaves the PINs in place
        // for the next run.
        foreach (var meta in measurementsWithPin)
        {
            // Once cleared, this measurement drops out of measurementsWithPin on later runs, which
            // keeps the migration idempotent.
            meta.LiveScreenExitPin = null;
            await _measurementStore.UpdateMeasurement(meta);
        }
    }
}
