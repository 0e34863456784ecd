/*
 * Checks for and installs app updates through Velopack for the macOS build, choosing the release
 * feed by processor architecture and the user's update channel preference. CheckForUpdates and
 * UpdateToLatest each build a fresh UpdateManager through GetUpdateManager and refuse to run when
 * the app is not a Velopack installation. Any failure is logged as critical and rethrown.
 * UpdateToLatest reports progress through the caller's callback as fetch, download and install
 * steps, and saves telemetry state before the update is applied and the app restarts.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Telemetry;
using TorvaVia.Core.Update;
using Velopack;
namespace TorvaVia.App.MacOS;

public class MacOsUpdater : IUpdater
{
    /// <summary>
    /// Evaluated once at type initialization; it picks both the feed URL below and the platform
    /// part of the channel name.
    /// </summary>
    private static bool IsArm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    private static string AppInstallerUrl = IsArm64 ? "https://updates.example/dl/app/osx-arm64" : "https://updates.example/dl/app/osx-x64";

    private readonly ILogger<MacOsUpdater> _logger;
    private readonly ITelemetry _telemetry;
    private readonly IUserPreferencesStore _preferencesStore;

    public MacOsUpdater(ILogger<MacOsUpdater> logger, ITelemetry telemetry, IUserPreferencesStore preferencesStore)
    {
        _logger = logger;
        _telemetry = telemetry;
        _preferencesStore = preferencesStore;
    }

    /// <summary>
    /// A new manager with default options is built on each read, so only IsInstalled matters here
    /// and the channel preference is not consulted.
    /// </summary>
    public bool SupportsUpdates
    {
        get
        {
            var manager = new Velopack.UpdateManager(AppInstallerUrl);
            return manager.IsInstalled;
        }
    }

    public bool SelfUpdating => true;

    public string ManualUpdateInstructions => string.Empty;
    public string IssueDetails => string.Empty;

    public async Task<string?> CheckForUpdates()
    {
        try
        {
            var updateManager = await GetUpdateManager();
            if (!updateManager.IsInstalled)
                throw new NotSupportedException("Only available for installed app");

            var updateInfo = await updateManager.CheckForUpdatesAsync();
            if (updateInfo == null)
                return null; // No update available

            var version = updateInfo.TargetFullRelease.Version.ToString();

            _logger.LogInformation("Found new update with version {version}", version);

            return version;
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Failed to check for updates");
            throw;
        }
    }

    public async Task UpdateToLatest(Action<(int? Percent, UpdateStep Step)> reportProgress)
    {
        try
        {
            var updateManager = await GetUpdateManager();
            if (!updateManager.IsInstalled)
                throw new NotSupportedException("Only available for installed app");

            _logger.LogInformation("Updating app to latest version..");
            // Percent is null for the fetch and install steps; only the download callback supplies
            // a number.
            reportProgress((null, UpdateStep.Fetch));

            var updateInfo = await updateManager.CheckForUpdatesAsync();
            if (updateInfo == null)
            {
                _logger.LogWarning("Unable to update: no update available");
                return;
            }

            await updateManager.DownloadUpdatesAsync(updateInfo, progress => { reportProgress((progress, UpdateStep.Download)); });
            _logger.LogInformation("Downloaded update with version {Version} - save telemetry, update and restart", updateInfo.TargetFullRelease.Version);
            reportProgress((null, UpdateStep.Install));
            // Telemetry is saved before applying, because ApplyUpdatesAndRestart restarts the app
            // and unsaved state would be lost.
            await _telemetry.SaveState();

            updateManager.ApplyUpdatesAndRestart(updateInfo);

            var version = updateInfo.TargetFullRelease.Version;
            _logger.LogInformation("Updated app to version {Version}", version);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Failed to update app");
            throw;
        }
    }

    /// <summary>
    /// The channel is the platform name plus a suffix for non-stable channels: on Apple silicon a
    /// preference of "beta" gives "osx-arm64-beta", while null, empty or "stable" gives
    /// "osx-arm64".
    /// </summary>
    private async Task<Velopack.UpdateManager> GetUpdateManager()
    {
        var preferences = await _preferencesStore.GetUserPreferences();
        var updateChannel = preferences.UpdateChannel;

        var platform = IsArm64 ? "osx-arm64" : "osx-x64";

        bool isStable = string.IsNullOrEmpty(updateChannel) || updateChannel == "stable";
        if (!isStable)
            platform += $"-{updateChannel}";

        // A separate manager reads the installed version; CurrentVersion is null when the app is
        // not installed, and that counts as not prerelease.
        var isPrerelease = new Velopack.UpdateManager(AppInstallerUrl).CurrentVersion?.IsPrerelease ?? false;

        // Downgrade is allowed only on the stable channel while running a prerelease, so a user on
        // a higher beta version can move back to a lower stable release.
        return new Velopack.UpdateManager(AppInstallerUrl, new UpdateOptions()
        {
            ExplicitChannel = platform,
            AllowVersionDowngrade = isStable == true && isPrerelease,
        });
    }
}
