/*
 * Starts the macOS app by setting up Velopack's startup hook and file logging, then hosting the
 * web API and UI on a loopback Kestrel server shown in a Photino window. The main thread blocks on
 * the window until it closes, then stops and disposes the host. If the host begins stopping first,
 * the window is closed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Photino.NET;
using Serilog;
using TorvaVia.API;
using TorvaVia.Core;
using TorvaVia.WebApi;
using DrabeLix.SensorInterface;
using Velopack;

namespace TorvaVia.App.MacOS;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Runs first so Velopack can handle its install and update hooks before any other startup
        // work.
        VelopackApp.Build().Run();
        // Logs roll daily, keep 31 files and cap each file at 1 GiB.
        Log.Logger = new LoggerConfiguration()
                     .MinimumLevel.Information()
                     .WriteTo.File(Path.Combine(FileSystemPaths.TorvaViaAppDataBasePath, "Logs", "log.txt"),
                                   rollingInterval: RollingInterval.Day,
                                   retainedFileCountLimit: 31,
                                   fileSizeLimitBytes: 1_073_741_824,
                                   outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                     .CreateLogger();
        try
        {
            Run(args);
        }
        catch (Exception ex)
        {
            Log.Logger.Fatal(ex, "Unhandled Exception in Main");
            // Any exception from Run ends the process with exit code -1 after a fatal log entry.
            Environment.Exit(-1);
        }
    }

    private static void Run(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions() { Args = args, ContentRootPath = AppContext.BaseDirectory, EnvironmentName = Environments.Production });

        // Port 0 lets the OS choose a free port; the actual address is read from the server after
        // it starts.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, 0));

        // Define our dependencies
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["AllowedHosts"] = "127.0.0.1;localhost"
        });

        builder.Logging.AddSerilog();

        var window = new PhotinoWindow()
                     .SetTitle("TorvaVia")
                     .SetUseOsDefaultSize(false)
                     .SetSize(1384, 827)
                     .Center();

        // Registered so services such as PhotinoFileExporter receive this same window.
        builder.Services.AddSingleton(window);

        TorvaViaHost.AddTorvaVia<MacOsUpdater, PhotinoFileExporter>(builder);
        builder.Services.AddDrabeLixSensorInterface();
        builder.Services.AddTorvaViaAPI();

        var app = builder.Build();

        // create handlers
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
        {
            Log.Logger.Fatal(error.ExceptionObject as Exception, "Unhandled Exception in AppDomain");
            window.ShowMessage("Fatal exception", error.ExceptionObject.ToString(), PhotinoDialogButtons.Ok, PhotinoDialogIcon.Info);
        };

        // Blocking waits keep startup ordered: core initialization, standalone API setup and UI
        // mapping all finish before the server starts.
        TorvaViaHost.InitializeTorvaVia(app).GetAwaiter().GetResult();
        app.Services.GetRequiredService<ITorvaViaAPI>().InitializeStandalone().GetAwaiter().GetResult();
        TorvaViaHost.MapTorvaViaUi(app);
        app.StartAsync().GetAwaiter().GetResult();

        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                         .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!
                         .Addresses.First();

        Log.Logger.Information("UI on {Address}", address);

        // The close runs on the window's thread through Invoke and is started on a separate task
        // so the stopping callback does not wait on it.
        app.Lifetime.ApplicationStopping.Register(() => Task.Run(() => window.Invoke(() => window.Close())));
        window.Load(new Uri(address));
        window.WaitForClose();

        app.StopAsync().GetAwaiter().GetResult();
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
