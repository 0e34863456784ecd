namespace PelroLix;

/// <summary>
/// Contains a value from an enumeration of values to unambiguously identifies the operating system family running a
/// respective Sense Instance.
/// </summary>
public enum SenseInstanceOsFamily
{
    /// <summary>
    /// Operating System Family is unknown.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Operating System Family is macOS.
    /// </summary>
    MacOs = 10,

    /// <summary>
    /// Operating System Family is Windows.
    /// </summary>
    Windows = 20,

    /// <summary>
    /// Operating System Family is Linux.
    /// </summary>
    Linux = 30,
}
