namespace DrabeLix.LevelerInterface;

/// <summary>
/// Raised when the device refuses or fails a firmware update; Code is the device's error code, if any.
/// </summary>
public class FirmwareUpdateException : Exception
{
    public string? Code { get; }

    public FirmwareUpdateException(string message, string? code)
        : base(code == null ? message : $"{message}: {code}")
    {
        Code = code;
    }
}
