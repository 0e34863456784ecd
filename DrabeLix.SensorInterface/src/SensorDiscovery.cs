/*
 * Finds sensors and hands out connections to them, one shared connection per serial port. The
 * constructor picks the watcher for macOS, Windows or Linux and turns its add and remove events
 * into SensorConnected and SensorDisconnected; InitializeUSBSupport runs the watcher's Startup.
 * Connections live in a dictionary keyed by port and guarded by one lock. The first caller on a
 * port opens a SensorConnection, later callers get further SensorConnectionClient wrappers around
 * it, and disposing the last client removes and disposes the connection. Connections are always
 * disposed after the lock is released.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DrabeLix.SensorInterface.UsbEvent;

namespace DrabeLix.SensorInterface;

/// <summary>
/// Finds sensors through a platform-specific USB watcher and hands out clients that share one
/// connection per serial port.
/// </summary>
public class SensorDiscovery : ISensorDiscovery
{
    private readonly IUsbWatcher _usbEventWatcher;
    private readonly ILogger<SensorDiscovery> _log;
    private readonly ILoggerFactory _loggerFactory;

    // Key is the serial port name, value is the shared connection and its clients.
    private readonly Dictionary<string, (SensorConnection, List<SensorConnectionClient>)> _activeConnections = new();
    /// <summary>
    /// Guards _activeConnections and every client list stored in it; AddConnectionClient and the
    /// client lists rely on callers holding it.
    /// </summary>
    private readonly object _connectionLock = new();

    public event EventHandler<DiscoveredSensor>? SensorConnected;
    public event EventHandler<DiscoveredSensor>? SensorDisconnected;

    /// <summary>
    /// Projects the watcher's current list on each enumeration; a null list gives an empty
    /// sequence.
    /// </summary>
    public IEnumerable<DiscoveredSensor> DiscoveredSensors =>
        (_usbEventWatcher.SensorUsbDevices ?? []).Select(DiscoveredSensorFromUsbDevice);

    /// <summary>
    /// Uses the null logger factory, so nothing is logged.
    /// </summary>
    public SensorDiscovery()
        : this(NullLoggerFactory.Instance)
    {
    }

    public SensorDiscovery(ILoggerFactory loggerFactory)
    {
        _log = loggerFactory.CreateLogger<SensorDiscovery>();
        _loggerFactory = loggerFactory;

        if (OperatingSystem.IsMacOS())
        {
            _usbEventWatcher = new UsbWatcherMac(loggerFactory.CreateLogger<UsbWatcherMac>());
        }
        else if (OperatingSystem.IsWindows())
        {
            _usbEventWatcher = new UsbWatcherWindows(loggerFactory.CreateLogger<UsbWatcherWindows>());
        }
        else if (OperatingSystem.IsLinux())
        {
            _usbEventWatcher = new UsbWatcherLinux(loggerFactory.CreateLogger<UsbWatcherLinux>());
        }
        else
        {
            // Any other operating system fails at construction.
            throw new NotImplementedException();
        }

        // Handlers run on whichever thread the watcher raises its events on; on macOS that is the
        // background polling task.
        _usbEventWatcher.UsbDeviceAdded += (_, d) => SensorConnected?.Invoke(this, DiscoveredSensorFromUsbDevice(d));
        _usbEventWatcher.UsbDeviceRemoved += (_, d) => SensorDisconnected?.Invoke(this, DiscoveredSensorFromUsbDevice(d));
    }

    public Task InitializeUSBSupport() => _usbEventWatcher.Startup();

    /// <summary>
    /// Clients still held are not told; when one is disposed later, ClientDisposed finds no entry
    /// and only logs a warning.
    /// </summary>
    public void Dispose()
    {
        _usbEventWatcher.Dispose();

        List<SensorConnection> connectionsToClose;
        lock (_connectionLock)
        {
            connectionsToClose = _activeConnections.Values.Select(v => v.Item1).ToList();
            _activeConnections.Clear();
        }

        foreach (var conn in connectionsToClose)
        {
            conn.Dispose();
        }
    }

    public ISensorConnection ConnectUsingSerialNumber(string serialNumber)
    {
        // Takes the first device with that serial number; if none is listed, throws
        // ArgumentException.
        var device = (_usbEventWatcher.SensorUsbDevices ?? []).FirstOrDefault(u => u.SerialNumber == serialNumber)
            ?? throw new ArgumentException($"Serial number {serialNumber} not connected to this machine.");
        return ConnectUsingPort(device.SerialPort);
    }

    public ISensorConnection Connect(DiscoveredSensor sensor) => ConnectUsingPort(sensor.SerialPort);

    /// <summary>
    /// Shares an open connection on the port; a stale one (disposed or port closed) is replaced.
    /// </summary>
    public ISensorConnection ConnectUsingPort(string serialPort)
    {
        // Kept outside the lock so it can be disposed after the lock is released.
        SensorConnection? staleConnection = null;
        SensorConnectionClient client;

        lock (_connectionLock)
        {
            if (_activeConnections.TryGetValue(serialPort, out var entry))
            {
                var (existing, _) = entry;
                // Reused only while it is undisposed and its port is open; otherwise the entry
                // counts as stale.
                if (!existing.IsDisposed && existing.UnderlyingPortIsOpen)
                {
                    _log.LogInformation("Connect to port {Port} as new client: use existing connection.", serialPort);
                    return AddConnectionClient(serialPort);
                }

                _log.LogWarning("Connect to port {Port}: existing connection is stale. Removing stale entry.", serialPort);
                // A connection that is already disposed is not disposed a second time.
                if (!existing.IsDisposed)
                {
                    staleConnection = existing;
                }
                // The old client list is dropped too. An old client disposed later finds the new
                // entry, is not in its list, and the new clients' count stays above zero, so
                // nothing is removed.
                _activeConnections.Remove(serialPort);
            }

            _log.LogInformation("Connect to port {Port} as first client: open new connection.", serialPort);
            var connection = new SensorConnection(serialPort, _loggerFactory.CreateLogger<SensorConnection>());
            _activeConnections.Add(serialPort, (connection, new List<SensorConnectionClient>()));
            client = AddConnectionClient(serialPort);
        }

        staleConnection?.Dispose();
        return client;
    }

    private static DiscoveredSensor DiscoveredSensorFromUsbDevice(UsbSerialDevice d) =>
        new(d.ProductName, d.SerialNumber, d.SerialPort);

    /// <summary>
    /// Requires the lock to be held and an entry for the port to exist; otherwise the indexer
    /// throws KeyNotFoundException.
    /// </summary>
    private SensorConnectionClient AddConnectionClient(string serialPort)
    {
        var (connection, clients) = _activeConnections[serialPort];
        var client = new SensorConnectionClient(connection, c => ClientDisposed(serialPort, c));
        clients.Add(client);
        return client;
    }

    private void ClientDisposed(string serialPort, SensorConnectionClient client)
    {
        SensorConnection? toDispose = null;

        lock (_connectionLock)
        {
            if (!_activeConnections.TryGetValue(serialPort, out var entry))
            {
                _log.LogWarning("Client disposed on port {Port} but no connection found.", serialPort);
                return;
            }

            var (connection, clients) = entry;
            clients.Remove(client);
            // For example, with two clients on a port, the first disposal leaves one and changes
            // nothing; the second leaves zero, so the entry is removed and the connection
            // disposed.
            if (clients.Count == 0)
            {
                _log.LogInformation("Client on port {Port} disconnected. No clients remaining. Dispose underlying connection.", serialPort);
                _activeConnections.Remove(serialPort);
                toDispose = connection;
            }
        }

        // Disposed after leaving the lock, as in ConnectUsingPort and Dispose.
        toDispose?.Dispose();
    }
}
