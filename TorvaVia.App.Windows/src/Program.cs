/*
 * Starts the Windows app. A named mutex held for all of Main lets only one instance run; a later
 * launch focuses the running one, forwards any file path from its command line and exits. The
 * first instance then runs Velopack's install and uninstall hooks, makes sure a WebView2 Runtime
 * exists, logs unhandled exceptions, runs HostForm and waits for its shutdown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Serilog;
using TorvaVia.Core;
using Velopack;

namespace TorvaVia.App.Windows;

internal static class Program
{
  [DllImport("Shell32.dll")]
  private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

  /// <summary>
  ///  The main entry point for the application.
  /// </summary>
  [STAThread]
  private static void Main()
  {
    // Create logs directory
    var logsDirectory = Path.Combine(FileSystemPaths.TorvaViaAppDataBasePath, "Logs");
    // Logging is set up first so that failures in every later step reach the log file.
    if(!Directory.Exists(logsDirectory))
      Directory.CreateDirectory(logsDirectory);

    // Add file logger
    Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.File(Path.Combine(logsDirectory, "log.txt"),
                      outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                      rollingInterval: RollingInterval.Day)
        .CreateLogger();

    // Create a mutex to ensure only one instance is running
    using var singleInstanceMutex = new Mutex(false, @"Global\ED085D77-0F82-42EC-9F48-B316BB953008");
    // A zero timeout makes WaitOne return at once, and false means another process owns the mutex.
    // The using declaration keeps it owned until Main returns.
    if (!singleInstanceMutex.WaitOne(0, false)) //no timeout
    {
      // args[0] is this executable's path, so its bare file name is the process name the running
      // instance has.
      var args = Environment.GetCommandLineArgs();
      // Find other instance of the app that is running
      WindowsOsUtils.FocusOtherRunningTorvaViaProcess(Path.GetFileNameWithoutExtension(args[0]));

      // args[1] is the file to open, supplied by the shell through the "%1" of the registered open
      // command; it goes to the running instance instead of being opened here.
      if (args.Length >= 2)
      {
        var file = args[1].Trim();
        InstanceIpcClient.SendOpenFile(file);
      }
      return;
    }

    // Configure Velopack
    VelopackApp.Build()
               .OnAfterInstallFastCallback(_ => RegisterFileExtension())
               .OnBeforeUninstallFastCallback(_ => UnregisterFileExtension())
               .Run();

    // Check for WebView2 Runtime
    try
    {
      var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
      Log.Information("Running with WebView2 Runtime {version}", version);
    }
    catch (WebView2RuntimeNotFoundException)
    {
      Log.Logger.Warning("WebView2 Runtime not installed");
      InstallWebView2Runtime();
    }

    // Handle exceptions
    Application.ThreadException += (sender, args) =>
    {
      Log.Logger.Fatal(args.Exception, "Unhandled App Exception");
    };

    // With ThrowException, UI-thread exceptions skip the WinForms error dialog and escape as
    // unhandled exceptions, reaching the AppDomain handler below.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);

    // Handle exceptions from async methods
    AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
    {
      Log.Logger.Fatal(args.ExceptionObject as Exception, "Unhandled App Domain Exception");
    };

    // Run the app
    ApplicationConfiguration.Initialize();
    var host = new HostForm();
    // Application.Run blocks until the form closes; Shutdown is then awaited synchronously because
    // Main is not async.
    Application.Run(host);
    // Application.Run() returns when the app is closed
    host.Shutdown().GetAwaiter().GetResult();
  }

  /// <summary>
  /// Downloads and runs the WebView2 installer, waits for it and deletes it, then starts a new copy
  /// of this executable and exits this process. Failures are logged as fatal and rethrown, which
  /// ends Main.
  /// </summary>
  private static void InstallWebView2Runtime()
  {
    try
    {
      // Download installer
      Log.Logger.Information("Downloading WebView2 Runtime Installer");
      var installerFile = InstallerConfig.WebView2InstallerFile;
      var client = new HttpClient();
      using var stream = client.GetStreamAsync(InstallerConfig.WebView2InstallerUrl).GetAwaiter().GetResult();
      // The installer file's name is new for each run (InstallerConfig), so CreateNew never meets
      // a file left over from an earlier run.
      using (var fileStream = new FileStream(installerFile, FileMode.CreateNew))
      {
        stream.CopyTo(fileStream);
      }

      // Run installer
      Log.Logger.Information("Launching WebView2 Runtime Installer");
      var installer = new Process();
      installer.StartInfo = new ProcessStartInfo { FileName = installerFile };
      installer.Start();
      installer.WaitForExit();
      File.Delete(installerFile);
      Log.Logger.Information("Installer exited with code {exitCode}. Restarting App", installer.ExitCode);

      // Restart app
      if (Process.Start(Process.GetCurrentProcess().MainModule!.FileName!) != null)
      {
        Environment.Exit(0);
      }
    }
    catch (Exception e)
    {
      Log.Logger.Fatal(e, "Failed to setup WebView Runtime");
      throw;
    }
  }

  /// <summary>
  /// Writes the association under the current user's Classes key: the TorvaVia.measurement ProgID
  /// with its icon and open command, then .torvavia pointing at it. Registry.GetValue returns null
  /// only for a missing key, so an existing ProgID key means nothing is written.
  /// </summary>
  private static void RegisterFileExtension()
  {
    if (Registry.GetValue("HKEY_CLASSES_ROOT\\TorvaVia.measurement", string.Empty, string.Empty) != null) return;

    var baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly()?.Location);
    if (baseDir == null) throw new InvalidOperationException("Unable to determine running path.");

    var appFile = Path.Combine(baseDir, "TorvaVia.exe");
    var appIcon = Path.Combine(baseDir, "app.ico");

    // Associate program
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\TorvaVia.measurement", "", "TorvaVia Measurement");
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\TorvaVia.measurement\\DefaultIcon", "", appIcon);
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\TorvaVia.measurement\\shell\\open", "", $"\"{appFile}\"");
    // The shell replaces "%1" with the opened file's path, which reaches Main as args[1].
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\TorvaVia.measurement\\shell\\open\\command", "", $"\"{appFile}\" \"%1\"");

    // Associate file extension
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\.torvavia", "", "TorvaVia.measurement");

    // Notify all Windows:
    SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
  }

  /// <summary>
  /// Removes the keys RegisterFileExtension writes, children before parents, since DeleteSubKey
  /// fails on a key that still has subkeys; passing false makes a missing key be skipped rather
  /// than throw.
  /// </summary>
  private static void UnregisterFileExtension()
  {
    if (Registry.GetValue("HKEY_CLASSES_ROOT\\TorvaVia.measurement", string.Empty, string.Empty) == null) return;

    Registry.CurrentUser.DeleteSubKey("Software\\Classes\\TorvaVia.measurement\\DefaultIcon" , false);
    Registry.CurrentUser.DeleteSubKey("Software\\Classes\\TorvaVia.measurement\\shell\\open\\command", false);
    Registry.CurrentUser.DeleteSubKey("Software\\Classes\\TorvaVia.measurement\\shell\\open", false);
    Registry.CurrentUser.DeleteSubKey("Software\\Classes\\TorvaVia.measurement\\shell", false);
    Registry.CurrentUser.DeleteSubKey("Software\\Classes\\TorvaVia.measurement", false);
    Registry.CurrentUser.DeleteSubKey("Software\\Classes\\.torvavia", false);

    // Notify all Windows:
    SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
  }
}
