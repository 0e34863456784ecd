/*
 * Binds the C library's kill function for signalling processes by id.
 */
using System.Runtime.InteropServices;

namespace ObraTo;

internal static class NativeLinuxMethods
{
    [DllImport("libc", SetLastError = true)]
    internal static extern int kill(int pid, int sig);
}
