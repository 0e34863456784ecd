using System.IO.Pipes;
using Serilog;

namespace TorvaVia.App.Windows;

/// <summary>
/// Hands a request from a second launch to the running instance over a named pipe; HostForm
/// serves the other end. One line per request: the full path of the file to open.
/// </summary>
internal static class InstanceIpcClient
{
  public const string PipeName = "TorvaVia.Instance.ED085D77-0F82-42EC-9F48-B316BB953008";
  private const int ConnectTimeoutMs = 5000;

  public static void SendOpenFile(string file)
  {
    try
    {
      using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
      // Times out when the first instance is still starting and does not listen yet.
      pipe.Connect(ConnectTimeoutMs);
      using var writer = new StreamWriter(pipe);
      writer.WriteLine(Path.GetFullPath(file));
    }
    catch (Exception e) when (e is TimeoutException or IOException)
    {
      Log.Logger.Warning(e, "Could not hand {File} to the running instance", file);
    }
  }
}
