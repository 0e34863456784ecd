/*
 * Tracks connected sensor devices on Linux by running a native watcher library on a long-running
 * task, which calls back into managed code on USB insertion and removal. Startup installs a
 * resolver that loads an architecture-specific .so, starts the native loop, then waits 500 ms
 * before marking initial enumeration done, so devices present at start are listed without raising
 * UsbDeviceAdded. Insert callbacks keep only devices whose IDs match the sensor constants and that
 * have a serial port, and append them to a shared list. Removal callbacks match by serial port,
 * drop the entry and raise UsbDeviceRemoved.
 */
namespace DrabeLix.SensorInterface.UsbEvent;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

[SupportedOSPlatform("linux")]
internal class UsbWatcherLinux : IUsbWatcher, IDisposable
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    private readonly ILogger<UsbWatcherLinux> _log;

    /// <summary>
    /// Set after the startup delay; until then insertions only populate the list.
    /// </summary>
    private bool _initialEnumerationDone;

    /// <summary>
    /// Shared between the native callback thread and readers; the list instance itself serves as
    /// the lock object.
    /// </summary>
    private List<UsbSerialDevice> _sensorUsbDevices;

    public UsbWatcherLinux(ILogger<UsbWatcherLinux> log)
    {
        _log = log;
        _sensorUsbDevices = [];
        _initialEnumerationDone = false;
    }

    /// <summary>
    /// Logical library name only; DllImportResolver maps it to an architecture-suffixed file when
    /// the call is first bound.
    /// </summary>
    [DllImport("UsbEventWatcher.Linux", CallingConvention = CallingConvention.Cdecl)]
    private static extern void StartLinuxWatcher(UsbDeviceCallback insertedCallback, UsbDeviceCallback removedCallback);

    public event EventHandler<UsbSerialDevice>? UsbDeviceAdded;

    public event EventHandler<UsbSerialDevice>? UsbDeviceRemoved;

    /// <summary>
    /// A snapshot taken under the lock that guards the native thread's changes to the list.
    /// </summary>
    public IEnumerable<UsbSerialDevice>? SensorUsbDevices
    {
        get { lock (_sensorUsbDevices) return _sensorUsbDevices.ToArray(); }
    }

    public async Task Startup()
    {
        // Has to run before StartLinuxWatcher is first invoked so the resolver is in place; a
        // second resolver on the same assembly throws InvalidOperationException, so calling
        // Startup twice fails here.
        NativeLibrary.SetDllImportResolver(Assembly.GetExecutingAssembly(), DllImportResolver);

        // Run native event loop in separate task. Not awaiting this task, as it will never finish.
        Task.Factory.StartNew(() =>
        {
            try
            {
                StartLinuxWatcher(InsertedCallback, RemovedCallback);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error while starting linux event watcher.");
                // The task is not awaited, so the rethrown exception only faults that task and is
                // otherwise seen through the log entry.
                throw;
            }
        }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // Wait some time to allow the native event watcher to enumerate currently connected devices. After that we know a complete list of all connected devices.
        await Task.Delay(TimeSpan.FromMilliseconds(500));
        // From here on, accepted insertions raise UsbDeviceAdded.
        _initialEnumerationDone = true;
        _log.LogInformation("Linux USB event watcher started.");
    }

    public void Dispose() => _cancellationTokenSource.Cancel();

    private static IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero lets the runtime fall back to its default probing for any other
        // library.
        if (libraryName != "UsbEventWatcher.Linux")
        {
            return IntPtr.Zero;
        }

        // X64 becomes "x64", giving UsbEventWatcher.Linux-x64.so; Arm64 gives
        // UsbEventWatcher.Linux-arm64.so.
        var osArchitecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        return NativeLibrary.Load("UsbEventWatcher.Linux-" + osArchitecture + ".so", assembly, searchPath);
    }

    private void InsertedCallback(NativeHelperUsbDeviceData nativeDeviceData)
    {
        try
        {
            // IDs that fail to parse become 0 and so fail the sensor ID check below.
            var usbDevice = ConvertUsbDeviceFromNativeStruct(nativeDeviceData);

            // Ignore device if not matching sensor.
            if (usbDevice.VendorID != SensorConstants.S1Vid || usbDevice.ProductID != SensorConstants.S1Pid)
            {
                _log.LogDebug("Ignoring connected event for device: {device}", usbDevice);
                return;
            }

            // Contains uses Equals, so a device counts as seen when its serial port matches an
            // entry.
            if (_sensorUsbDevices.Contains(usbDevice))
            {
                // Already seen those. Ignore.
                _log.LogDebug("Ignoring connected event for already connected device: {device}", usbDevice);
                return;
            }

            // Equality is by serial port, so an empty port would make unrelated devices compare
            // equal.
            if (string.IsNullOrEmpty(usbDevice.SerialPort))
            {
                _log.LogDebug("Ignoring connected event for device without serial port: {device}", usbDevice);
                return;
            }

            lock (_sensorUsbDevices)
                _sensorUsbDevices.Add(usbDevice);

            // Before the delay ends, devices are only recorded and reachable through
            // SensorUsbDevices.
            if (_initialEnumerationDone)
            {
                // New device has been connected. All devices that were already connected at start of the program have been seen already while enumerating.

                // Device added after first event loop passed. Raise event.
                _log.LogInformation("Add event received for id: {usbDevice}", nativeDeviceData);
                UsbDeviceAdded?.Invoke(this, usbDevice);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error while running InsertedCallback.");
        }
    }

    private void RemovedCallback(NativeHelperUsbDeviceData nativeDeviceData)
    {
        try
        {
            // SingleOrDefault throws if two entries share a port; the Contains check on insert
            // keeps ports unique, and any exception is caught and logged below.
            var sensorUsbDevice = _sensorUsbDevices.SingleOrDefault(u => u.SerialPort == nativeDeviceData.SerialPort);
            if (sensorUsbDevice == null)
            {
                // Ignore device if not known.
                _log.LogDebug("Ignore deletion event for device: {device}.", sensorUsbDevice);
                return;
            }

            // Known device has been removed.
            _log.LogInformation("Deletion event received for id: {device}. Remove from SensorUsbDevices list.", sensorUsbDevice);
            lock (_sensorUsbDevices)
                _ = _sensorUsbDevices.Remove(sensorUsbDevice);

            // Raised regardless of _initialEnumerationDone, unlike the add event.
            UsbDeviceRemoved?.Invoke(this, sensorUsbDevice);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error while running RemovedCallback.");
        }
    }

    private static UsbSerialDevice ConvertUsbDeviceFromNativeStruct(NativeHelperUsbDeviceData usbDeviceData)
    {
        // Parses hex text without a prefix, e.g. "00ff" gives 255; a failed parse leaves 0.
        _ = ushort.TryParse(usbDeviceData.ProductID, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort productId);
        _ = ushort.TryParse(usbDeviceData.VendorID, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort vendorId);
        return new UsbSerialDevice
        {
            ProductName = usbDeviceData.Product,
            SerialNumber = usbDeviceData.SerialNumber,
            SerialPort = usbDeviceData.SerialPort,
            ProductID = productId,
            VendorID = vendorId,
        };
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
    private delegate void UsbDeviceCallback(NativeHelperUsbDeviceData usbDevice);

    /// <summary>
    /// Field order and SizeConst values define inline fixed-size buffers and must match the native
    /// struct exactly, since a mismatch shifts every later field; longer strings are cut to the
    /// buffer size.
    /// </summary>
    internal struct NativeHelperUsbDeviceData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string DeviceName;

        /// <summary>
        /// 2 * 255 + 1 gives a 511-character buffer, wider than the 255 used by the other fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2 * 255 + 1)]
        public string DeviceSystemPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string Product;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string ProductDescription;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string ProductID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string Vendor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string VendorDescription;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string VendorID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string SerialPort;
    }
}
