/*
 * Tracks connected levelers on Windows through WMI. Startup first scans the USB hubs already
 * present, then starts two watchers that poll for added and removed Win32_USBControllerDevice
 * links. A device with the leveler VID/PID is traced to its composite device, whose
 * Win32_PnPEntity entries supply the serial number, COM port and product name. The result is
 * stored in a concurrent dictionary keyed by the composite device ID. Additions raise
 * UsbDeviceAdded and removals of a stored ID raise UsbDeviceRemoved, both on the watchers' event
 * threads.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace DrabeLix.LevelerInterface.UsbEvent
{
    [SupportedOSPlatform("windows")]
    class UsbWatcherWindows : IUsbWatcher, IDisposable
    {
        /// <summary>
        /// Only Dispose uses this, to cancel and then dispose it.
        /// </summary>
        readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Both watchers are created in Startup and stay null until then, which is why Dispose uses
        /// null-conditional calls.
        /// </summary>
        ManagementEventWatcher _deviceCreationWatcher;
        ManagementEventWatcher _deviceDeletionWatcher;
        readonly ILogger<UsbWatcherWindows> _log;
        // Concurrent, as the two watchers' event threads change it while callers read
        // LevelerUsbDevices (a snapshot of the values).
        ConcurrentDictionary<string, UsbSerialDevice> _levelerUsbDevicesById;

        public event EventHandler<UsbSerialDevice> UsbDeviceAdded;
        public event EventHandler<UsbSerialDevice> UsbDeviceRemoved;
        public IEnumerable<UsbSerialDevice> LevelerUsbDevices => _levelerUsbDevicesById.Values;

        public UsbWatcherWindows(ILogger<UsbWatcherWindows> log)
        {
            this._log = log;
            this._levelerUsbDevicesById = new ConcurrentDictionary<string, UsbSerialDevice>();
        }

        /// <summary>
        /// The scan runs before the watchers start, so levelers already attached go straight into
        /// the dictionary without raising UsbDeviceAdded. All work is synchronous, so the returned
        /// task is already complete.
        /// </summary>
        public Task Startup()
        {
            DoInitialScan();

            // Start device creation (connect) event handler
            _deviceCreationWatcher = new ManagementEventWatcher();
            _deviceCreationWatcher.EventArrived += DeviceCreationEventArrived;
            // WITHIN 2 makes WMI poll every two seconds, so a plug-in can be reported up to that
            // late. Each event's TargetInstance links a controller to one device, so a composite
            // leveler produces one event per sub-device.
            _deviceCreationWatcher.Query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            _deviceCreationWatcher.Start();

            // Start device deletion (disconnect) event handler)
            _deviceDeletionWatcher = new ManagementEventWatcher();
            _deviceDeletionWatcher.EventArrived += DeviceDeletionEventArrived;
            _deviceDeletionWatcher.Query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            _deviceDeletionWatcher.Start();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _deviceCreationWatcher?.Stop();
            _deviceCreationWatcher?.Dispose();
            _deviceDeletionWatcher?.Stop();
            _deviceDeletionWatcher?.Dispose();
        }

        /// <summary>
        /// A hub is loaded only when its ID carries the leveler VID/PID and its Status is "OK".
        /// TryAdd keeps the first entry if a key repeats.
        /// </summary>
        void DoInitialScan()
        {
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID, Status FROM Win32_USBHub");
            foreach (ManagementObject hub in searcher.Get())
            {
                var deviceId = hub["DeviceID"].ToString();
                var status = hub["Status"].ToString();
                if (!string.IsNullOrEmpty(deviceId))
                {
                    var (vendorID, productID) = ExtractUsbVidPidWmiDeviceId(deviceId);

                    // A null VID or PID from an unparsable ID never equals the constants, so such
                    // hubs are skipped.
                    if (vendorID == LevelerConstants.LevelerVid && productID == LevelerConstants.LevelerPid)
                    {
                        if (status != "OK")
                        {
                            _log.LogWarning("Skipping Leveler device - status not OK.");
                            continue;
                        }

                        // The key is the composite ID returned by the lookup, which reads only
                        // this hub's entries, so every leveler gets its own key.
                        var (deviceID, device) = LoadUsbDeviceWMIInfos(vendorID.Value, productID.Value, deviceId);
                        _levelerUsbDevicesById.TryAdd(deviceID, device);
                    }
                }
            }
        }

        void DeviceCreationEventArrived(object sender, EventArrivedEventArgs e)
        {
            // This is the ID of the device that was connected, which may be one sub-device of a
            // leveler rather than the composite device.
            var deviceId = GetDeviceIdOfWMIEventTarget((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            var (vendorID, productID) = ExtractUsbVidPidWmiDeviceId(deviceId);

            if (vendorID != LevelerConstants.LevelerVid || productID != LevelerConstants.LevelerPid)
            {
                _log.LogDebug("Ignoring connected event for device id: {deviceId}", deviceId);
                return;
            }

            // A sub-device's parent is the composite device of the same VID/PID, while the
            // composite's own parent is a hub; so every sub-device event of one leveler yields its
            // composite ID. The ContainsKey check below drops the repeats.
            using var target = new ManagementObject(((ManagementBaseObject)e.NewEvent["TargetInstance"])["Dependent"].ToString());
            var parentId = GetParentDeviceId(target);
            // If the parent has another VID/PID, the event was for the composite device itself, so
            // its own ID is used.
            var compositeDeviceId = ExtractUsbVidPidWmiDeviceId(parentId) == (vendorID, productID) ? parentId : deviceId;
            var (deviceID, device) = LoadUsbDeviceWMIInfos(vendorID.Value, productID.Value, compositeDeviceId);
            // A leveler whose composite device or serial port is not enumerated yet is left to the
            // event of a later sub-device, rather than stored without a key or COM port.
            if (string.IsNullOrEmpty(deviceID) || string.IsNullOrEmpty(device.SerialPort))
                return;
            if (_levelerUsbDevicesById.ContainsKey(deviceID))
            {
                _log.LogDebug("Ignoring connected event for already connected device id: {deviceId}. This is not unusual - events are fired for sub-devices too.", deviceId);
                return;
            }

            _log.LogInformation("Add event received for id: {deviceId}", deviceId);
            _levelerUsbDevicesById.TryAdd(deviceID, device);
            UsbDeviceAdded?.Invoke(this, device);
        }

        /// <summary>
        /// Only composite device IDs are keys, so deletions of sub-devices end here and each
        /// leveler raises one removal.
        /// </summary>
        void DeviceDeletionEventArrived(object sender, EventArrivedEventArgs e)
        {
            var deviceId = GetDeviceIdOfWMIEventTarget((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            if (!_levelerUsbDevicesById.ContainsKey(deviceId))
            {
                _log.LogDebug("Ignore deletion event for id: {DeviceID}. Not in List (only composite device ID is in List!)", deviceId);
                return;
            }

            _log.LogInformation("Deletion event received for id: {DeviceID}. Remove from LevelerUsbDevices list.", deviceId);
            // The entry is read before removal so that the removed device can be passed to
            // UsbDeviceRemoved.
            var device = _levelerUsbDevicesById[deviceId];
            _levelerUsbDevicesById.TryRemove(deviceId, out _);
            UsbDeviceRemoved?.Invoke(this, device);
        }

        static string GetDeviceIdOfWMIEventTarget(ManagementBaseObject win32UsbControllerDevice)
        {
            var dependentValue = win32UsbControllerDevice["Dependent"].ToString();
            // Dependent is a WMI object path whose quoted part is the device ID, so splitting on
            // '"' puts that ID at index 1.
            var deviceIdParts = string.IsNullOrEmpty(dependentValue) ? [string.Empty] : dependentValue.Split('"');
            if (deviceIdParts.Length < 2)
            {
                return string.Empty;
            }
            // WMI paths escape backslashes, e.g. USB\\VID_1234&PID_ABCD\\X becomes
            // USB\VID_1234&PID_ABCD\X.
            return deviceIdParts[1].Replace(@"\\", @"\");
        }

        static (string DeviceID, UsbSerialDevice Device) LoadUsbDeviceWMIInfos(ushort vid, ushort pid, string compositeDeviceId)
        {
            // The C# escapes produce USB\\VID_, a doubled backslash that WQL reads as one. X4
            // gives four upper-case hex digits, so vid 4660 becomes 1234.
            var wmiDeviceIDPart = $"USB\\\\VID_{vid:X4}&PID_{pid:X4}";
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID, Name, Caption, ClassGuid, Description, Service, Manufacturer FROM Win32_PnPEntity WHERE DeviceID LIKE '" + wmiDeviceIDPart + "%'");
            var device = new UsbSerialDevice
            {
                VendorID = vid,
                ProductID = pid
            };
            // This stays empty unless a usbccgp entry of this composite device is found, and the
            // creation handler then skips the device.
            var deviceIdWithSN = string.Empty;
            foreach (ManagementObject usb in searcher.Get())
            {
                // The query matches every leveler by VID/PID; only the given composite device and
                // its sub-devices belong to this one.
                if (!string.Equals(usb["DeviceID"]?.ToString(), compositeDeviceId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(GetParentDeviceId(usb), compositeDeviceId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // usbccgp is the Windows generic parent driver for composite devices, and usbser
                // the USB serial driver. A missing Service value gives null and falls to default.
                switch (usb["Service"] as string)
                {
                    case "usbccgp":
                        var deviceID = usb["DeviceID"]?.ToString() ?? string.Empty;
                        deviceIdWithSN = deviceID;
                        device.SerialNumber = ExtractSerialNumberFromWmiDeviceId(deviceID);
                        break;

                    case "usbser":
                        var name = usb["Name"]?.ToString()?.Trim() ?? string.Empty;
                        // The first COMn in the name is taken, e.g. "USB Serial Device (COM7)"
                        // gives COM7.
                        var result = Regex.Match(name, @"(COM\d+)");
                        if (result.Success)
                        {
                            device.SerialPort = result.Value;
                        }
                        break;

                    default:
                        // Only the first other entry in the searcher's order sets the product
                        // name.
                        if (string.IsNullOrEmpty(device.ProductName))
                        {
                            device.ProductName = usb["Name"]?.ToString()?.Trim() ?? string.Empty;
                        }
                        break;
                }
            }

            return (deviceIdWithSN, device);
        }

        /// <summary>
        /// GetDeviceProperties returns the requested DEVPKEY_Device_Parent in its out parameter,
        /// args[1].
        /// </summary>
        static string GetParentDeviceId(ManagementObject pnpEntity)
        {
            // args[0] lists the keys to read; args[1] is the out slot that WMI fills.
            object[] args = [new[] { "DEVPKEY_Device_Parent" }, null];
            pnpEntity.InvokeMethod("GetDeviceProperties", args);
            // Returns an empty string when no property entry or Data value comes back.
            return (args[1] as ManagementBaseObject[])?.FirstOrDefault()?["Data"]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// VID and PID are stored as hex number in device ID string.
        /// </summary>
        /// <param name="deviceId">USB WMI device ID string.</param>
        static (ushort? VendorID, ushort? ProductID) ExtractUsbVidPidWmiDeviceId(string deviceId)
        {
            // Example: USB\VID_1234&PID_ABCD\X splits into USB, VID_1234&PID_ABCD and X. IDs with
            // fewer than three parts give nulls.
            var parts = deviceId.Split('\\');
            if (parts.Length < 3)
            {
                return (null, null);
            }

            var vidpid = parts[1].Split('&');
            if (vidpid.Length < 2)
            {
                return (null, null);
            }

            // Requiring length 8 leaves exactly four characters after the prefix for the hex
            // value.
            if (vidpid[0].Length != 8 || !vidpid[0].StartsWith("VID_"))
            {
                return (null, null);
            }

            var vidString = vidpid[0].Substring(4, 4);

            if (vidpid[1].Length != 8 || !vidpid[1].StartsWith("PID_"))
            {
                return (null, null);
            }

            var pidString = vidpid[1].Substring(4, 4);

            // The hex digits 1234 and ABCD parse to 4660 and 43981.
            return (
                ushort.Parse(vidString, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                ushort.Parse(pidString, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            );
        }

        /// <summary>
        /// SN is stored as hex number after the last backslash.
        /// </summary>
        /// <param name="deviceId">USB WMI device ID string.</param>
        static string ExtractSerialNumberFromWmiDeviceId(string deviceId)
        {
            // No '\\' char found -> SN was not set on the composite device.
            if (!deviceId.Contains("\\"))
            {
                return string.Empty;
            }

            // Example: USB\VID_1234&PID_ABCD\ABC123 gives ABC123.
            return deviceId.Substring(deviceId.LastIndexOf("\\") + 1);
        }
    }
}
