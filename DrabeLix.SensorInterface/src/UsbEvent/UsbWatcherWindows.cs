using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;

namespace DrabeLix.SensorInterface.UsbEvent;

/// <summary>
/// https://learn.microsoft.com/de-de/windows/win32/cimwin32prov/behavior-of-the-pnp-provider-in-wmi
/// https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-usbcontrollerdevice
/// https://learn.microsoft.com/en-us/windows/win32/wmisdk/common-information-model
/// https://learn.microsoft.com/en-us/windows/win32/wmisdk/pnp-wmi-setup
/// 
/// https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-usbcontrollerdevice
/// 
/// only subdevice of composite device is parsed (see comment in DoInitialScan())
/// 
/// WMI uses a standard CIM repository for namespaces, classes, instances of classes, and related data storage. 
/// All objects that WMI stores in CIM are registered with the CIM repository. 
/// CIM objects consist of namespaces, system classes, instances of system classes, and static data.
/// 
/// WMI Convenience classes (e.g ManagementEventWatcher) are part of the System.Management.dll
/// https://learn.microsoft.com/de-de/dotnet/framework/wmi/monitoring-management-events
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class UsbWatcherWindows : IUsbWatcher, IDisposable
{
  /// <summary>
  /// Created in Startup, so Dispose before Startup has nothing to stop.
  /// </summary>
  private ManagementEventWatcher _deviceCreationWatcher;
  private ManagementEventWatcher _deviceDeletionWatcher;
  private readonly ILogger<UsbWatcherWindows> _log;
  /// <summary>
  /// Keyed by the composite parent's DeviceID (the usbccgp entry), which the deletion handler
  /// relies on to match its event target. Concurrent, as the two watchers' event threads change it
  /// while callers read SensorUsbDevices (a snapshot of the values).
  /// </summary>
  private ConcurrentDictionary<string, UsbSerialDevice> _sensorUsbDevicesById;

  public event EventHandler<UsbSerialDevice> UsbDeviceAdded;
  public event EventHandler<UsbSerialDevice> UsbDeviceRemoved;

  public IEnumerable<UsbSerialDevice> SensorUsbDevices =>
    _sensorUsbDevicesById.Values;

  private readonly CancellationTokenSource _cancellationTokenSource = new();

  public UsbWatcherWindows(ILogger<UsbWatcherWindows> log)
  {
    _log = log;
    _sensorUsbDevicesById = new();
  }

  /// <summary>
  /// The scan runs before the watchers start, so a device plugged in between the two steps raises
  /// no added event, while one already listed is skipped by the duplicate check.
  /// </summary>
  public Task Startup()
  {
    DoInitialScan();

    _deviceCreationWatcher = new ManagementEventWatcher();
    _deviceCreationWatcher.EventArrived += DeviceCreationEventArrived;
    // WITHIN 2 makes WMI poll every two seconds, so an attach can be reported up to about two
    // seconds late.
    _deviceCreationWatcher.Query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
    _deviceCreationWatcher.Start();

    _deviceDeletionWatcher = new ManagementEventWatcher();
    _deviceDeletionWatcher.EventArrived += DeviceDeletionEventArrived;
    _deviceDeletionWatcher.Query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
    _deviceDeletionWatcher.Start();

    return Task.CompletedTask;
  }

  public void Dispose()
  {
    // Cancels the token before the watchers stop; nothing shown here reads the token.
    _cancellationTokenSource.Cancel();
    _cancellationTokenSource.Dispose();

    _deviceCreationWatcher?.Stop();
    _deviceCreationWatcher?.Dispose();
    _deviceDeletionWatcher?.Stop();
    _deviceDeletionWatcher?.Dispose();
  }

  private void DoInitialScan()
  {
    // System.Management converts instances to ManagementBaseObject in CIM repository 
    // -> conversion done in WMI namespace provider, which adds some attributes to the object (e.g. __PATH, __SERVER, __CLASS, __NAMESPACE)
    // -> WMI Query does NOT return the exact same values as GetInstances() does!
    // -> DeviceID attribute contains class name and deviceID e.g. "Win32_USBHub.DeviceID="USB\\VID_0483&PID_5750\\574931354930""
    using ManagementObjectSearcher usbHubSearcher = new("SELECT DeviceID, Status FROM Win32_USBHub");
    // Win32_USBHub lists the composite parent, so each S1 appears here once and
    // LoadUsbDeviceWMIInfos then fills in its subdevices.
    foreach (ManagementBaseObject obj in usbHubSearcher.Get())
    {
      string deviceId = obj["DeviceID"].ToString();
      string status = obj["Status"].ToString();

      if (string.IsNullOrEmpty(deviceId))
      {
        continue;
      }

      // check if S1 device -> add to list
      (ushort? vendorId, ushort? productId) = ExtractUsbVidPidWmiDeviceId(deviceId);
      // Every plugged-in S1 takes this branch; the lookup below reads only this hub's entries.
      if (vendorId == SensorConstants.S1Vid && productId == SensorConstants.S1Pid)
      {
        if (status != "OK") // ignore if status not ok !?
        {
          _log.LogWarning("Skipping S1 device - status not OK.");
          continue;
        }

        (string hubDeviceId, UsbSerialDevice usbDevice) = LoadUsbDeviceWMIInfos(vendorId.Value, productId.Value, deviceId);
        // Each hub resolves to its own DeviceID, so every S1 gets its own key.
        _sensorUsbDevicesById.TryAdd(hubDeviceId, usbDevice);
      }
    }
  }

  /// <summary>
  /// Event Listener to execute when an added usb device was detected
  /// </summary>
  private void DeviceCreationEventArrived(object sender, EventArrivedEventArgs e)
  {
    // Each subdevice (serial, audio, parent) fires its own creation event, so this handler runs
    // several times per plug-in.
    string deviceId = GetDeviceIdOfWMIEventTarget((ManagementBaseObject)e.NewEvent["TargetInstance"]);
    (ushort? vendorId, ushort? productId) = ExtractUsbVidPidWmiDeviceId(deviceId);
    if (vendorId != SensorConstants.S1Vid || productId != SensorConstants.S1Pid)
    {
      _log.LogDebug("Ignoring connected event for device id: {deviceId}", deviceId);
      return;
    }

    // A subdevice's parent is the composite device of the same VID/PID, while the composite's own
    // parent is a hub; so each event is traced to the S1 it belongs to.
    using ManagementObject target = new(((ManagementBaseObject)e.NewEvent["TargetInstance"])["Dependent"].ToString());
    string parentId = GetParentDeviceId(target);
    string compositeDeviceId = ExtractUsbVidPidWmiDeviceId(parentId) == (vendorId, productId) ? parentId : deviceId;
    (string hubDeviceId, UsbSerialDevice usbDevice) = LoadUsbDeviceWMIInfos(vendorId.Value, productId.Value, compositeDeviceId);
    // An S1 whose composite parent or serial port is not enumerated yet is left to the event of a
    // later subdevice, rather than stored without a key or COM port.
    if (string.IsNullOrEmpty(hubDeviceId) || string.IsNullOrEmpty(usbDevice.SerialPort))
    {
      return;
    }

    // The lookup always runs the WMI query first, even for subdevice events that turn out to be
    // duplicates.
    if (_sensorUsbDevicesById.ContainsKey(hubDeviceId))
    {
      _log.LogDebug("Ignoring connected event for already connected device id: {deviceId}. This is not unusual - events are fired for sub-devices too.", deviceId);
      return;
    }

    _log.LogInformation("Add event received for id: {deviceId}", deviceId);
    // Handlers run on the WMI event thread; the concurrent dictionary keeps readers of
    // SensorUsbDevices safe.
    _sensorUsbDevicesById.TryAdd(hubDeviceId, usbDevice);

    UsbDeviceAdded?.Invoke(this, usbDevice);
  }

  /// <summary>
  /// Event Listener to execute when an removed usb device was detected
  /// </summary>
  private void DeviceDeletionEventArrived(object sender, EventArrivedEventArgs e)
  {
    string deviceId = GetDeviceIdOfWMIEventTarget((ManagementBaseObject)e.NewEvent["TargetInstance"]);
    // Only the parent's DeviceID is a key, so deletion events for the serial and audio subdevices
    // fall through here.
    if (!_sensorUsbDevicesById.ContainsKey(deviceId))
    {
      _log.LogDebug("Ignore deletion event for id: {DeviceID}. Not in List (only composite device ID is in List!)", deviceId);
      return;
    }

    _log.LogInformation("Deletion event received for id: {DeviceID}. Remove from SensorUsbDevices list.", deviceId);
    UsbSerialDevice removedDevice = _sensorUsbDevicesById[deviceId];
    _sensorUsbDevicesById.TryRemove(deviceId, out _);

    UsbDeviceRemoved?.Invoke(this, removedDevice);
  }

  private static string GetDeviceIdOfWMIEventTarget(ManagementBaseObject win32UsbControllerDevice)
  {
    string attributeDependent = win32UsbControllerDevice["Dependent"].ToString();
    // Dependent is a WMI object path such as Win32_PnPEntity.DeviceID="USB\\VID_...", and
    // splitting on the quote leaves the DeviceID at index 1.
    string[] dependentParts = string.IsNullOrEmpty(attributeDependent) ? [string.Empty] : attributeDependent.Split('"');
    if (dependentParts.Length < 2)
    {
      return string.Empty;
    }

    // The object path doubles backslashes; undoing that gives the same form as the dictionary
    // keys.
    return dependentParts[1].Replace(@"\\", @"\");
  }

  private static (string deviceId, UsbSerialDevice) LoadUsbDeviceWMIInfos(ushort vid, ushort pid, string compositeDeviceId)
  {
    // Backslashes are doubled because WQL LIKE treats a backslash as an escape; 0x0483 and 0xA3C1
    // give "USB\\VID_0483&PID_A3C1".
    string deviceIdPrefix = $"USB\\\\VID_{vid:X4}&PID_{pid:X4}";
    using ManagementObjectSearcher pnpEntitySearcher = new($"SELECT DeviceID, Name, Caption, ClassGuid, Description, Service, Manufacturer FROM Win32_PnPEntity WHERE DeviceID LIKE '{deviceIdPrefix}%'");
    UsbSerialDevice newUsbDevice = new()
    {
      VendorID = vid,
      ProductID = pid
    };

    string deviceId = string.Empty;
    // Rows come in no fixed order, and each service fills only its own field; a missing row leaves
    // that field unset.
    foreach (ManagementObject obj in pnpEntitySearcher.Get())
    {
      // The query matches every S1 by VID/PID; only the given composite device and its
      // subdevices belong to this one.
      if (!string.Equals(obj["DeviceID"]?.ToString(), compositeDeviceId, StringComparison.OrdinalIgnoreCase)
          && !string.Equals(GetParentDeviceId(obj), compositeDeviceId, StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      string service = obj["Service"] as string;
      switch (service)
      {
        case "usbccgp": // Usb Composite Class Generic Parent driver
          // The returned key is empty when no usbccgp row is found.
          deviceId = obj["DeviceID"]?.ToString() ?? string.Empty;
          newUsbDevice.SerialNumber = ExtractSerialNumberFromWmiDeviceId(deviceId);
          break;
        case "usbser": // USB serial port driver - contains COM port
          string nameStr = obj["Name"]?.ToString()?.Trim() ?? string.Empty;
          // For a Name like "USB Serial Device (COM5)" the match is "COM5".
          Match match = Regex.Match(nameStr, @"(COM\d+)");
          if (match.Success)
          {
            newUsbDevice.SerialPort = match.Value;
          }
          break;
        case "usbaudio":
          newUsbDevice.ProductName = obj["Name"]?.ToString()?.Trim() ?? string.Empty;
          break;
      }
    }

    return (deviceId, newUsbDevice);
  }

  private static string GetParentDeviceId(ManagementObject pnpEntity)
  {
    // GetDeviceProperties returns the requested DEVPKEY_Device_Parent in its out parameter,
    // args[1].
    object[] args = [new[] { "DEVPKEY_Device_Parent" }, null];
    pnpEntity.InvokeMethod("GetDeviceProperties", args);
    return (args[1] as ManagementBaseObject[])?.FirstOrDefault()?["Data"]?.ToString() ?? string.Empty;
  }

  private static (ushort? vid, ushort? pid) ExtractUsbVidPidWmiDeviceId(string deviceId)
  {
    // "USB\VID_0483&PID_A3C1\123" splits into three parts; fewer means no serial part and gives
    // nulls.
    string[] splitted = deviceId.Split('\\'); // $"USB\\VID_{vid:X4}&PID_{pid:X4}\\{serialNr}"
    if (splitted.Length < 3)
    {
      return (null, null);
    }

    string[] vidPidText = splitted[1].Split('&');
    if (vidPidText.Length < 2)
    {
      return (null, null);
    }

    // Each part must be exactly eight characters, so interface suffixes like "&MI_02" in a third
    // part are ignored.
    if (vidPidText[0].Length != 8 || !vidPidText[0].StartsWith("VID_")) // "4 for VID_ + 4 Chars for Vid"
    {
      return (null, null);
    }
    string vidText = vidPidText[0].Substring(4,4);

    if (vidPidText[1].Length != 8 || !vidPidText[1].StartsWith("PID_")) // "4 for PID_ + 4 Chars for Pid"
    {
      return (null, null);
    }
    string pidText = vidPidText[1].Substring(4, 4);

    // Eight characters do not guarantee hex, so a non-hex VID text makes Parse throw.
    ushort vid = ushort.Parse(vidText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    ushort pid = ushort.Parse(pidText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    return (vid, pid);
  }

  private static string ExtractSerialNumberFromWmiDeviceId(string deviceId)
  {
    // one of the deviceIds in the USBControllerDevice is e.g "USB\\VID_1155&PID_A781&MI_02\\8&1A68B622&0&0002"
    if (!deviceId.Contains("\\"))
    {
      return string.Empty;
    }

    // For "USB\VID_0483&PID_A3C1\ABC123" this gives "ABC123".
    return deviceId.Substring(deviceId.LastIndexOf("\\") + 1);
  }
}
