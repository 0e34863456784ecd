/*
 * Provides updates through Velopack for the installed Windows app. CheckForUpdates and
 * UpdateToLatest each build a fresh UpdateManager from the user's update channel preference. They
 * refuse to run when the app isn't installed, and they log and rethrow any failure. UpdateToLatest
 * reports progress in three steps: Fetch, then Download with a percentage, then Install. It then
 * hands off to Velopack, which applies the update and restarts the app.
 */
using Microsoft.Extensions.Logging;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Update;
using TorvaVia.Core.Telemetry;
using Velopack;

namespace TorvaVia.App.Windows;

public class WindowsUpdater(
  ILogger<WindowsUpdater> logger,
  ITelemetry telemetry,
  IUserPreferencesStore preferencesStore) : IUpdater
{
  public bool SupportsUpdates => new UpdateManager(InstallerConfig.AppInstallerUrl).IsInstalled;
  public bool SelfUpdating => true;
  public string ManualUpdateInstructions => string.Empty;
  public string IssueDetails => string.Empty;

  public async Task<string?> CheckForUpdates()
  {
    try
    {
      // Get update manager
      var updateManager = await GetUpdateManager();
      if(!updateManager.IsInstalled)
        throw new NotSupportedException("Only available for installed app");

      // Check for updates
      var updateInfo = await updateManager.CheckForUpdatesAsync();
      // A null result means there is no newer release on the chosen channel, and the caller gets
      // null.
      if (updateInfo == null) return null;

      var version = updateInfo.TargetFullRelease.Version.ToString();
      logger.LogInformation("Found new update with version {version}", version);
      return version;
    }
    catch (Exception e)
    {
      logger.LogCritical(e, "Failed to check for updates");
      throw;
    }
  }

  public async Task UpdateToLatest(Action<(int?, UpdateStep)> reportProgress)
  {
    try
    {
      // Get update manager
      var updateManager = await GetUpdateManager();
      if(!updateManager.IsInstalled)
        throw new NotSupportedException("Only available for installed app");

      // Download update
      logger.LogInformation("Updating app to latest version..");
      reportProgress((null, UpdateStep.Fetch));

      // Check for updates
      var updateInfo = await updateManager.CheckForUpdatesAsync();
      if (updateInfo == null)
      {
        logger.LogWarning("Unable to update: no update available");
        return;
      }

      await updateManager.DownloadUpdatesAsync(updateInfo, progress =>
      {
        reportProgress((progress, UpdateStep.Download));
      });

      logger.LogInformation("Downloaded update with version {Version} - save telemetry, update and restart", updateInfo.TargetFullRelease.Version);
      reportProgress((null, UpdateStep.Install));
      // Telemetry is saved first because ApplyUpdatesAndRestart exits this process to install the
      // update.
      await telemetry.SaveState();
      updateManager.ApplyUpdatesAndRestart(updateInfo);

      var version = updateInfo.TargetFullRelease.Version;
      logger.LogInformation("Updated app to version {Version}", version);
    }
    catch (Exception e)
    {
      logger.LogCritical(e, "Failed to update app");
      throw;
    }
  }


  /// <summary>
  /// Maps the preference to a Velopack channel: null, empty or "stable" gives "win", and any other
  /// value, such as "beta", gives "win-beta". A first UpdateManager without options is made only to
  /// read the installed version. CurrentVersion is null when the app is not installed, which counts
  /// as not prerelease. Downgrades are allowed only when the stable channel is chosen while a
  /// prerelease runs, so the app can move back to a stable release.
  /// </summary>
  private async Task<UpdateManager> GetUpdateManager()
  {
    var preferences = await preferencesStore.GetUserPreferences();
    var channel = preferences.UpdateChannel;

    // Velopack channel naming: stable channel = "win", unstable channel = "win-<suffix>"
    var explicitChannel = "win";
    var currentChannelIsStable = string.IsNullOrEmpty(channel) || channel == "stable";
    if (!currentChannelIsStable)
      explicitChannel += $"-{channel}";

    var locator = new UpdateManager(InstallerConfig.AppInstallerUrl);
    var appIsPrerelease = locator.CurrentVersion?.IsPrerelease ?? false;

    // If the user selects the stable channel while running a prerelease, allow a downgrade
    var versionDowngrade = currentChannelIsStable && appIsPrerelease;
    UpdateOptions? options = new()
    {
      ExplicitChannel = explicitChannel,
      AllowVersionDowngrade = versionDowngrade,
    };

    return new UpdateManager(InstallerConfig.AppInstallerUrl, options);
  }
}
