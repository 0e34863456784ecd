// Stand-in for the PInvoke.Kernel32 package (not served here): only SetThreadExecutionState and
// EXECUTION_STATE, which TorvaVia.Core WindowsSleepPreventer calls. A plain DllImport of kernel32 (Windows only).
using System.Runtime.InteropServices;

namespace PInvoke;

public static class Kernel32
{
    [Flags]
    public enum EXECUTION_STATE : uint
    {
        ES_CONTINUOUS = 0x80000000,
        ES_DISPLAY_REQUIRED = 0x00000002,
        ES_SYSTEM_REQUIRED = 0x00000001,
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);
}
