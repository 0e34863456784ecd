/*
 * Handles native windows: it gives a window a dark, custom-coloured title bar through DWM
 * attributes, and it brings another running instance of this app to the foreground.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PInvoke;

namespace TorvaVia.App.Windows;

class WindowsOsUtils
{
  private const int DwmwaUseImmersiveDarkMode = 20;
  private const int DwmwaBorderColor = 34;
  private const int DwmwaCaptionColor = 35;
  private const int DwmwaTextColor = 36;
  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

  public static void UseFenledexTitleBar(IntPtr handle)
  {
    SetDwmAttribute(handle, DwmwaUseImmersiveDarkMode, 1);
    SetDwmAttribute(handle, DwmwaCaptionColor, ColorRef(32, 14, 30));
    SetDwmAttribute(handle, DwmwaTextColor, ColorRef(199, 199, 199));
    SetDwmAttribute(handle, DwmwaBorderColor, ColorRef(77, 75, 77));
  }

  private static void SetDwmAttribute(IntPtr handle, int attribute, int value)
  {
    DwmSetWindowAttribute(handle, attribute, ref value, 4);
  }

  /// <summary>
  /// Packs the bytes as a COLORREF with red in the low byte: ColorRef(32, 14, 30) = 32 |
  /// 14&lt;&lt;8 | 30&lt;&lt;16 = 1969696.
  /// </summary>
  private static int ColorRef(byte r, byte g, byte b)
  {
    return r | (g << 8) | (b << 16);
  }

  /// <summary>
  /// Find the other process of this app, make sure it is focused and send it to foreground
  /// </summary>
  public static void FocusOtherRunningTorvaViaProcess(string exeName)
  {
    var thisPid = Process.GetCurrentProcess().Id;
    // The current process also runs under exeName, so its own id is skipped. When no other process
    // is found, nothing happens.
    var other = Process.GetProcessesByName(exeName)
                       .FirstOrDefault(p => p.Id != thisPid);
    if (other == null) return;

    var handle = other.MainWindowHandle;
    User32.ShowWindowAsync(handle, User32.WindowShowStyle.SW_RESTORE);
    User32.SetForegroundWindow(handle);
  }
}
