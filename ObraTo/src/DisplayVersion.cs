/*
 * Reads the version resource of the entry assembly, or of the executing assembly when there is no
 * entry assembly, once in the static constructor, and returns its product name and version as
 * display strings.
 */
using System.Diagnostics;
using System.Reflection;

namespace ObraTo;

public static class DisplayVersion
{
    private static readonly FileVersionInfo _entryAssemblyVersionInfo;

    static DisplayVersion()
    {
        var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        _entryAssemblyVersionInfo = FileVersionInfo.GetVersionInfo(entryAssembly.Location);
    }

    public static string GetProductAndDisplayVersion()
    {
        return _entryAssemblyVersionInfo.ProductName + " " + _entryAssemblyVersionInfo.ProductVersion;
    }

    public static string GetDisplayVersion()
    {
        return _entryAssemblyVersionInfo.ProductVersion ?? "";
    }

    /// <summary>
    /// Text after '+' is dropped first, so only a hyphen before it marks a pre-release; a missing
    /// version gives false.
    /// </summary>
    public static bool IsPreRelease =>
        (_entryAssemblyVersionInfo.ProductVersion?.Split('+')[0].Contains('-')) ?? false;
}
