namespace TorvaVia.App.Windows;

/// <summary>
/// Download locations used by the installer paths of the app: the WebView2 runtime bootstrapper
/// and the Velopack feed root (channels "win" and "win-&lt;suffix&gt;", see WindowsUpdater).
/// </summary>
internal static class InstallerConfig
{
  /// <summary>
  /// A new name in the temp folder on each read, so a file left by an interrupted run is never in
  /// the way; it is deleted after the installer ran.
  /// </summary>
  public static string WebView2InstallerFile => Path.Combine(Path.GetTempPath(), $"WebView2RuntimeSetup-{Guid.NewGuid():N}.exe");
  public const string WebView2InstallerUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
  public const string AppInstallerUrl = "https://updates.example/dl/app/win";
}
