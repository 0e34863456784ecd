namespace DrabeLix.LevelerInterface;

/// <summary>The state of a firmware update on one device.</summary>
public enum FirmwareUpdateDeviceState { Idle, Active, Done }

/// <summary>The phase of a running update, for display.</summary>
public enum FirmwareUpdateStage { Starting, Transferring, Verifying, Rebooting, Completed }

/// <summary>The format of a firmware image file.</summary>
public enum FirmwareImageFormat
{
    /// <summary>A Raw binary .bin file.</summary>
    Binary,

    /// <summary>An Intel Hex file.</summary>
    IntelHex,
}
