using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DrabeLix.LevelerInterface.UsbEvent;

namespace DrabeLix.LevelerInterface;

/// <summary>
/// Finds leveler devices through a platform-specific USB watcher and hands out clients that share
/// one connection per serial port.
/// </summary>
public class LevelerDiscovery : ILevelerDiscovery, IDisposable
{
	private readonly IUsbWatcher _usbEventWatcher;
	private readonly ILogger<LevelerDiscovery> _log;
	private readonly ILoggerFactory _loggerFactory;

	// Keeps track of active connections. This is used to allow multiple
	// clients to share a single underlying serial port connection.
	// Key is the serial port name, value is a tuple of the shared connection
	// and a list of active clients (proxies) using that connection.
	private readonly Dictionary<string, (LevelerConnection, List<LevelerConnectionClient>)> _activeConnections;

	// Lock to protect access to _activeConnections from concurrent connection
	// attempts and client disposals in the Connect method.
	private readonly object _connectionLock = new object();

	public event EventHandler<DiscoveredLeveler>? LevelerConnected;
	public event EventHandler<DiscoveredLeveler>? LevelerDisconnected;

	/// <summary>
	/// Evaluated lazily on each enumeration, so the result reflects the watcher's list at the time
	/// it is iterated.
	/// </summary>
	public IEnumerable<DiscoveredLeveler> DiscoveredLevelers
	{
		get
		{
			return _usbEventWatcher.LevelerUsbDevices
				.Select(u => DiscoveredLevelerFromUsbDevice(u));
		}
	}

	public LevelerDiscovery()
		: this(NullLoggerFactory.Instance)
	{

	}

	public LevelerDiscovery(ILoggerFactory loggerFactory)
	{
		_log = loggerFactory.CreateLogger<LevelerDiscovery>();
		_loggerFactory = loggerFactory;
		_activeConnections = new Dictionary<string, (LevelerConnection, List<LevelerConnectionClient>)>();

		// macOS is tested before the others; any other platform fails at construction rather than
		// at first use.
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
			throw new NotImplementedException();
		}

		// Events can only fire after InitializeUSBSupport starts the watcher.
		_usbEventWatcher.UsbDeviceAdded += DeviceConnected;
		_usbEventWatcher.UsbDeviceRemoved += DeviceRemoved;
	}

	public Task InitializeUSBSupport()
	{
		return _usbEventWatcher.Startup();
	}

	/// <summary>
	/// Connections are collected and the map cleared under the lock, then disposed outside it,
	/// because client disposal also takes the lock. Clients disposed later find no entry and only
	/// log a warning.
	/// </summary>
	public void Dispose()
	{
		_usbEventWatcher?.Dispose();

		// Get the list of connections to close. Allows us to close them
		// after clearing the _activeConnections collection and lock.
		List<LevelerConnection> connectionsToClose;
		lock(_connectionLock)
		{
			connectionsToClose = new List<LevelerConnection>(
				_activeConnections.Values.Select(v => v.Item1));
			_activeConnections.Clear();
		}

		foreach (var conn in connectionsToClose)
		{
			conn.Dispose();
		}
	}

	/// <summary>
	/// Serial numbers are compared exactly; only devices the watcher currently lists can be found.
	/// </summary>
	public ILevelerConnection ConnectUsingSerialNumber(string serialNumber)
	{
		var device = _usbEventWatcher.LevelerUsbDevices.FirstOrDefault(u => u.SerialNumber == serialNumber);
		if (device == null)
		{
			throw new ArgumentException($"Serial number {serialNumber} not connected to this machine.");
		}

		return ConnectUsingPort(device.SerialPort);
	}

	public ILevelerConnection Connect(DiscoveredLeveler leveler)
	{
		return Connect(leveler.SerialPort);
	}

	public ILevelerConnection ConnectUsingPort(string serialPort)
	{
		return Connect(serialPort);
	}

	private void DeviceConnected(object? sender, UsbSerialDevice serialDevice)
	{
		LevelerConnected?.Invoke(this, DiscoveredLevelerFromUsbDevice(serialDevice));
	}

	private void DeviceRemoved(object? sender, UsbSerialDevice serialDevice)
	{
		LevelerDisconnected?.Invoke(this, DiscoveredLevelerFromUsbDevice(serialDevice));
	}

	private DiscoveredLeveler DiscoveredLevelerFromUsbDevice(UsbSerialDevice d)
	{
		return new DiscoveredLeveler(d.ProductName, d.SerialNumber, d.SerialPort);
	}

	/// <summary>
	/// Connect to the level meter serial port. If there are currently active connections, the new
	/// connection is shared levelmeter connection. If there are no active connections, a new
	/// connection is created and shared with the new client instance.
	/// </summary>
	private ILevelerConnection Connect(string serialPort)
	{
		// Default to null (meaning we don't need to close an existing connection)
		// use this to close any existing connection without holding the lock while
		// doing so, which could cause deadlock since the close callback also
		// needs to take the connection lock to remove the stale entry.
		LevelerConnection? existingConnection = null;
		ILevelerConnection connectionClient;

		lock(_connectionLock)
		{
			if (_activeConnections.TryGetValue(serialPort, out var clients))
			{
				var (existingConnectionValue, _) = clients;

				// A connection whose port has closed is replaced, not shared, so a replugged
				// device gets a fresh port handle.
				if (existingConnectionValue.IsDisposed || !existingConnectionValue.UnderlyingPortIsOpen)
				{
					// The underlying connection is broken. Remove the stale entry
					// so we can create a fresh connection below.
					_log.LogWarning(
						"Connect to port {Port}: existing connection is stale (IsDisposed={IsDisposed}, PortIsOpen={PortIsOpen}). Removing stale entry.",
						serialPort,
						existingConnectionValue.IsDisposed,
						existingConnectionValue.UnderlyingPortIsOpen);

					// Only dispose if it hasn't been already disposed by someone else
					if (!existingConnectionValue.IsDisposed)
					{
						// Kept for disposal outside the lock; disposing inside could deadlock with
						// ClientDisposed, which takes the same lock.
						existingConnection = existingConnectionValue;
					}
					_activeConnections.Remove(serialPort);
					// Fall through to create a new connection below.
				}
				else
				{
					_log.LogInformation(
						"Connect to port {Port} as new client: use existing connection.",
						serialPort
					);
					return AddConnectionClient(serialPort);
				}
			}

			// No active connection, create a new one.
			_log.LogInformation(
				"Connect to port {Port} as first client: open new connection.",
				serialPort
			);

			// Created while holding the lock so two concurrent first connects to one port cannot
			// both open it.
			var connection = new LevelerConnection(
				serialPort,
				_loggerFactory.CreateLogger<LevelerConnection>());

			_activeConnections.Add(serialPort, (connection, new List<LevelerConnectionClient>()));
			connectionClient = AddConnectionClient(serialPort);
		}

		existingConnection?.Dispose();
		return connectionClient;
	}

	/// <summary>
	/// Must be called with _connectionLock held and an entry present for the port.
	/// </summary>
	private LevelerConnectionClient AddConnectionClient(string serialPort)
	{
		var (connection, clients) = _activeConnections[serialPort];
		// The serial port is captured so disposal finds the right entry even after the map
		// changes.
		var client = new LevelerConnectionClient(connection, (client) => ClientDisposed(serialPort, client));
		clients.Add(client);
		return client;
	}

	private void ClientDisposed(string serialPort, LevelerConnectionClient client)
	{
		LevelerConnection? toDispose = null;

		lock(_connectionLock)
		{
			// Happens after Dispose cleared the map or after a stale entry was replaced; the
			// connection then belongs to someone else and is left alone.
			if (!_activeConnections.ContainsKey(serialPort))
			{
				_log.LogWarning("Client disposed on port {Port} but no connection found. Unable to dispose underlying connection.", serialPort);
				return;
			}

			var (connection, clients) = _activeConnections[serialPort];
			clients.Remove(client);

			// The last client closes the connection; a later Connect opens a new one.
			if (!clients.Any())
			{
				_log.LogInformation(
					"Client on port {Port} disconnected. No clients remaining. Dispose underlying connection.",
					serialPort
				);
				_activeConnections.Remove(serialPort);

				// Defer disposal until outside the lock, otherwise the disposal can block
				// while it waits for the background threads to exit - which in case of no connection
				// they might not be able to do since they might be waiting on the same lock...
				toDispose = connection;
			}
			else
			{
				_log.LogInformation(
					"Client on port {Port} disconnected. Remove client but keep connection alive for remaining {NClients} clients.",
					serialPort,
					clients.Count
				);
			}
		}

		toDispose?.Dispose();
	}
}
