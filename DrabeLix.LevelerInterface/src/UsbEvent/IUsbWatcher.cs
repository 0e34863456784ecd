namespace DrabeLix.LevelerInterface.UsbEvent;

/// <summary>
/// Watches for any connected USB serial devices
/// Each platform specific implementation should expose an instance of the specific watcher type
/// </summary>
internal interface IUsbWatcher : IDisposable
{

    /// <summary>
    /// Must complete before LevelerUsbDevices or the events are relied on, because the device list
    /// is filled in during startup.
    /// </summary>
    public Task Startup();

    /// <summary>
    /// Returns the list of connected USB devices
    /// </summary>
    public IEnumerable<UsbSerialDevice> LevelerUsbDevices { get; }

    #region Events
    /// <summary>
    /// Delegate for handling the device connected event
    /// </summary>
    public event EventHandler<UsbSerialDevice> UsbDeviceAdded;
    /// <summary>
    /// Delegate for handling the device removed event
    /// </summary>
    public event EventHandler<UsbSerialDevice> UsbDeviceRemoved;
    #endregion Events
}
