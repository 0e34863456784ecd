namespace DrabeLix.LevelerInterface.Control;

/// <summary>
/// Which transport a control channel is. Help text and UI key off this when they need to name the
/// channel; nothing in the shared contract depends on knowing it.
/// </summary>
public enum LevelerChannelKind
{
    /// <summary> Control over the USB serial link. </summary>
    Usb,
    /// <summary> Control over the network REST control endpoints. </summary>
    Network,
}
