using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;


namespace DrabeLix.LevelerInterface.UsbEvent
{
    [SupportedOSPlatform("linux")]
    class UsbWatcherLinux : IUsbWatcher
    {
        /// <summary>
        /// Layout must match the native library's struct byte for byte; changing a SizeConst or
        /// field order garbles every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct NativeHelperUsbDeviceData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 511)]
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

        /// <summary>
        /// The delegates passed to native code must stay reachable while the watcher runs, or the
        /// garbage collector may free them while native code still calls them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private delegate void UsbDeviceCallback(NativeHelperUsbDeviceData usbDevice);

        [DllImport("UsbEventWatcher.Linux", CallingConvention = CallingConvention.Cdecl)]
        private static extern void StartLinuxWatcher(UsbDeviceCallback insertedCallback, UsbDeviceCallback removedCallback);


        private readonly ILogger<UsbWatcherLinux> _log;

        public event EventHandler<UsbSerialDevice>? UsbDeviceAdded;
        public event EventHandler<UsbSerialDevice>? UsbDeviceRemoved;

        private bool _initialEnumerationDone;
        private List<UsbSerialDevice> _levelerUsbDevices;

        /// <summary>
        /// A snapshot taken under the lock that guards the native thread's changes to the list.
        /// </summary>
        public IEnumerable<UsbSerialDevice> LevelerUsbDevices
        {
            get { lock (_levelerUsbDevices) return _levelerUsbDevices.ToArray(); }
        }

        // Cancellation token source to signal the background thread to stop when the object is disposed.
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public UsbWatcherLinux(ILogger<UsbWatcherLinux> log)
        {
            _log = log;
            _levelerUsbDevices = new List<UsbSerialDevice>();
            _initialEnumerationDone = false;
        }

        public async Task Startup()
        {
            // Lets the fixed import name resolve to an architecture-specific file. Calling Startup
            // twice would try to register a second resolver for the assembly, which the runtime
            // rejects.
            NativeLibrary.SetDllImportResolver(Assembly.GetExecutingAssembly(), DllImportResolver);

            // Create a background thread that processes changes in USB devices forever
            var _ = Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        // Blocks this long-running thread for as long as the native watcher runs;
                        // the cancellation token only affects whether the task starts, not this
                        // call.
                        StartLinuxWatcher(InsertedCallback, RemovedCallback);
                    }
                    catch(Exception e)
                    {
                        _log.LogError(e, "Error while starting linux event watcher.");
                        throw;
                    }
                },
                _cancellationTokenSource.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default
            );

            // Now wait a bit to allow the initial enumeration of devices to complete (triggered by
            // starting the native watcher above). The inserted callback will be called for each
            // device that is already connected at the time the watcher starts.
            // With this delay we might skip very early connection events that are triggered
            // after the initial enumeration when a device can be reconnected.
            // However the possibility is very slim and no better way to distinguish initial values
            // is known.
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            // Until this is set, devices found are recorded silently; inserts after it raise
            // UsbDeviceAdded.
            _initialEnumerationDone = true;

            _log.LogInformation("Linux USB event watcher started.");
        }

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
        }

        static IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName == "UsbEventWatcher.Linux")
            {
                // Gives names such as "x64" or "arm64", e.g.
                // LevelerUsbEventWatcher.Linux-arm64.so.
                var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(); // x64 or arm64
                var nativeLibName = $"LevelerUsbEventWatcher.Linux-{architecture}.so";

                return NativeLibrary.Load(nativeLibName, assembly, searchPath);
            }

            // Returning zero hands any other library back to the default resolution.
            return IntPtr.Zero;
        }


        /// <summary>
        /// Called FROM THE BACKGROUND THREAD(!) of the native watcher if a usb device is inserted.
        /// Adds leveler devices that expose a serial port to the LevelerUsbDevices list.
        /// </summary>
        private void InsertedCallback(NativeHelperUsbDeviceData nativeDeviceData)
        {
            try
            {
                var device = ConvertUsbDeviceFromNativeStruct(nativeDeviceData);

                // Only this vendor/product pair is treated as a leveler; every other device is
                // ignored.
                if (device.VendorID != LevelerConstants.LevelerVid || device.ProductID != LevelerConstants.LevelerPid)
                {
                    _log.LogDebug("Ignoring connected event for device: {device}", device);
                    return;
                }

                // Duplicate inserts for a port already listed are dropped, since equality is by
                // serial port.
                if (_levelerUsbDevices.Contains(device))
                {
                    _log.LogDebug("Ignoring connected event for already connected device: {device}", device);
                    return;
                }

                // Checked after the duplicate test, so a device with no serial port is never added
                // or reported.
                if (string.IsNullOrEmpty(device.SerialPort))
                {
                    _log.LogDebug("Ignoring connected event for device without serial port: {device}", device);
                    return;
                }

                lock (_levelerUsbDevices)
                    _levelerUsbDevices.Add(device);

                //we only want to report devices once the initial enumeration is completed
                if (_initialEnumerationDone)
                {
                    _log.LogInformation("Add event received for id: {usbDevice}", nativeDeviceData);
                    UsbDeviceAdded?.Invoke(this, device);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error while running InsertedCallback.");
            }
        }

        /// <summary>
        /// Called FROM THE BACKGROUND THREAD(!) of the native watcher if a usb device is removed.
        /// Removes the matching leveler device from the LevelerUsbDevices list.
        /// </summary>
        private void RemovedCallback(NativeHelperUsbDeviceData nativeDeviceData)
        {
            try
            {
                // SingleOrDefault throws if two entries share a port; the catch below turns that
                // into a logged error and nothing is removed.
                var device = _levelerUsbDevices.SingleOrDefault(u => u.SerialPort == nativeDeviceData.SerialPort);

                // We are not interested in the device anyway
                if (device == null)
                {
                    _log.LogDebug("Ignore deletion event for device: {device}.", device);
                    return;
                }

                _log.LogInformation("Deletion event received for id: {device}. Remove from LevelerUsbDevices list.", device);
                lock (_levelerUsbDevices)
                    _levelerUsbDevices.Remove(device);
                UsbDeviceRemoved?.Invoke(this, device);

            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error while running RemovedCallback.");
            }
        }

        private static UsbSerialDevice ConvertUsbDeviceFromNativeStruct(NativeHelperUsbDeviceData usbDeviceData)
        {
            // The product ID and vendor ID are given as hex strings.
            ushort productId;
            // A missing or non-hex ID leaves 0, which then fails the vendor/product filter.
            // Example: "83d1" parses to 0x83D1.
            ushort.TryParse(usbDeviceData.ProductID, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out productId);
            ushort vendorId;
            ushort.TryParse(usbDeviceData.VendorID, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vendorId);

            return new UsbSerialDevice
            {
                ProductName = usbDeviceData.Product,
                SerialNumber = usbDeviceData.SerialNumber,
                SerialPort = usbDeviceData.SerialPort,
                ProductID = productId,
                VendorID = vendorId,
            };
        }
    }
}
