// Stand-in for the PInvoke.User32 package (not served here): only ShowWindowAsync,
// SetForegroundWindow and WindowShowStyle.SW_RESTORE, which TorvaVia.App.Windows WindowsOsUtils calls.
// Plain DllImports of user32 (Windows only).
using System.Runtime.InteropServices;

namespace PInvoke;

public static class User32
{
    public enum WindowShowStyle : uint
    {
        SW_RESTORE = 9,
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindowAsync(IntPtr hWnd, WindowShowStyle nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
}
