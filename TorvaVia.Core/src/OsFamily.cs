using System.Runtime.InteropServices;
using PelroLix;

namespace TorvaVia.Core;

/// <summary>
/// Resolves the operating-system family the SenseApp is currently running on.
/// </summary>
public static class OsFamily
{
    /// <summary>
    /// Returns the operating-system family the SenseApp is currently running on.
    /// </summary>
    public static SenseInstanceOsFamily GetCurrentOsFamily()
    {
        // macOS is tested before Linux and Windows, and the first matching platform wins.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return SenseInstanceOsFamily.MacOs;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return SenseInstanceOsFamily.Windows;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return SenseInstanceOsFamily.Linux;
        }

        // Reached on any other platform, such as FreeBSD or a browser runtime.
        return SenseInstanceOsFamily.Unknown;
    }
}
