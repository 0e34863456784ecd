namespace DrabeLix.LevelerInterface;

/// <summary>
/// Service for discovering and connecting to any connected leveler devices
/// </summary>
public interface ILevelerDiscovery : IDisposable
{
    /// <summary>
    /// Event emitted when a usb device is connected and has a serial number
    /// assigned to it. Does <i>not</i> correlate to when the device is connectable.
    /// </summary>
    public event EventHandler<DiscoveredLeveler>? LevelerConnected;

    /// <summary>
    /// Event emitted when a usb device is disconnected
    /// </summary>
    public event EventHandler<DiscoveredLeveler>? LevelerDisconnected;

    /// <summary>
    /// Initialize USB support for the device. Must be done before other methods are used.
    /// </summary>
    /// <returns>Awaitable task</returns>
    public Task InitializeUSBSupport();

    /// <summary>
    /// Returns devices currently identified as connected
    /// Device must have a serial number to be returned by this list.
    /// Does <i>not</i> indicate if the device is currently connected/connectable.
    /// </summary>
    public IEnumerable<DiscoveredLeveler> DiscoveredLevelers { get; }

    /// <summary>
    /// Open a connection to the given leveler
    /// </summary>
    /// <param name="leveler">Device to initialize the connection for</param>
    /// <returns>Handle to the serial port interface</returns>
    public ILevelerConnection Connect(DiscoveredLeveler leveler);

    /// <summary>
    /// Open a connection to the given leveler by serial number
    /// </summary>
    /// <param name="serialNumber">Device to initialize the connection for</param>
    /// <returns>Handle to the serial port interface</returns>
    public ILevelerConnection ConnectUsingSerialNumber(string serialNumber);

    /// <summary>
    /// Open a connection to the given leveler by serial port name
    /// </summary>
    /// <param name="serialPort">Device to initialize the connection for</param>
    /// <returns>Handle to the serial port interface</returns>
    public ILevelerConnection ConnectUsingPort(string serialPort);
}
