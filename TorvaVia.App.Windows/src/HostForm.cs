using System.IO.Pipes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Web.WebView2.WinForms;
using Serilog;
using TorvaVia.API;
using TorvaVia.Core;
using TorvaVia.WebApi;
using DrabeLix.SensorInterface;

namespace TorvaVia.App.Windows;

/// <summary>
/// The main window: runs the web host on loopback (built as the macOS host builds it) and shows
/// its UI in a WebView2. Also serves the other end of <see cref="InstanceIpcClient"/>.
/// </summary>
internal class HostForm : Form
{
  private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
  private readonly CancellationTokenSource _ipcStop = new();
  private WebApplication? _app;

  public HostForm()
  {
    Text = "TorvaVia";
    ClientSize = new Size(1384, 827);
    StartPosition = FormStartPosition.CenterScreen;
    Controls.Add(_webView);
    Load += async (_, _) => await StartHost();
  }

  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    WindowsOsUtils.UseFenledexTitleBar(Handle);
  }

  private async Task StartHost()
  {
    // args[0] is the executable; a file to open (file association) comes next.
    var args = Environment.GetCommandLineArgs()[1..];
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions() { Args = args, ContentRootPath = AppContext.BaseDirectory, EnvironmentName = Environments.Production });
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, 0));
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
    {
      ["AllowedHosts"] = "127.0.0.1;localhost"
    });
    builder.Logging.AddSerilog();

    TorvaViaHost.AddTorvaVia<WindowsUpdater, WinFormsFileExporter>(builder);
    builder.Services.AddDrabeLixSensorInterface();
    builder.Services.AddTorvaViaAPI();

    _app = builder.Build();
    await TorvaViaHost.InitializeTorvaVia(_app);
    await _app.Services.GetRequiredService<ITorvaViaAPI>().InitializeStandalone();
    TorvaViaHost.MapTorvaViaUi(_app);
    await _app.StartAsync();

    var address = _app.Services.GetRequiredService<IServer>()
                      .Features.Get<IServerAddressesFeature>()!
                      .Addresses.First();
    Log.Logger.Information("UI on {Address}", address);

    // Stopping from the UI (system exit) closes the window, which ends Application.Run.
    _app.Lifetime.ApplicationStopping.Register(() =>
    {
      if (!IsDisposed) BeginInvoke(Close);
    });
    _ = Task.Run(() => ServeInstanceRequests(_ipcStop.Token));

    await _webView.EnsureCoreWebView2Async();
    _webView.Source = new Uri(address);

    if (args.Length >= 1) await OpenFile(args[0].Trim());
  }

  private async Task ServeInstanceRequests(CancellationToken cancellation)
  {
    while (!cancellation.IsCancellationRequested)
    {
      try
      {
        await using var pipe = new NamedPipeServerStream(InstanceIpcClient.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(cancellation);
        using var reader = new StreamReader(pipe);
        var file = await reader.ReadLineAsync(cancellation);
        if (!string.IsNullOrWhiteSpace(file)) BeginInvoke(async () => await OpenFile(file));
      }
      catch (OperationCanceledException)
      {
        return;
      }
      catch (Exception e)
      {
        Log.Logger.Error(e, "Instance request failed");
      }
    }
  }

  /// <summary>
  /// Imports a .torvavia file and brings the window to the front.
  /// </summary>
  private async Task OpenFile(string file)
  {
    try
    {
      var (id, name) = await _app!.Services.GetRequiredService<IMeasurementStore>().ImportMeasurement(file);
      Log.Logger.Information("Imported {File} as measurement {Id} ({Name})", file, id, name);
    }
    catch (Exception e)
    {
      Log.Logger.Error(e, "Failed to import {File}", file);
    }
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Activate();
  }

  /// <summary>
  /// Stops and disposes the web host; called after Application.Run returned.
  /// </summary>
  public async Task Shutdown()
  {
    _ipcStop.Cancel();
    if (_app == null) return;
    // The WinForms message loop has ended, so nothing may wait for the UI thread here.
    await _app.StopAsync().ConfigureAwait(false);
    await _app.DisposeAsync().ConfigureAwait(false);
  }
}
