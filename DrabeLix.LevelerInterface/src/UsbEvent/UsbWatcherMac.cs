using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace DrabeLix.LevelerInterface.UsbEvent
{
    /// <summary>
    /// macOS watcher in its plainest form: the system's USB registry is polled, and each
    /// /dev/cu.* callout port of a USB device with the leveler's VID/PID is listed as a leveler.
    /// </summary>
    [SupportedOSPlatform("macos")]
    class UsbWatcherMac : IUsbWatcher
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        private readonly ILogger<UsbWatcherMac> _log;
        private readonly CancellationTokenSource _cts = new();
        private List<UsbSerialDevice> _levelerUsbDevices = new();

        public event EventHandler<UsbSerialDevice>? UsbDeviceAdded;
        public event EventHandler<UsbSerialDevice>? UsbDeviceRemoved;

        public IEnumerable<UsbSerialDevice> LevelerUsbDevices => _levelerUsbDevices;

        public UsbWatcherMac(ILogger<UsbWatcherMac> log)
        {
            _log = log;
        }

        public Task Startup()
        {
            // The first scan is silent, later changes raise the events.
            _levelerUsbDevices = Scan();
            _ = Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(PollInterval, _cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    var now = Scan();
                    var old = _levelerUsbDevices;
                    _levelerUsbDevices = now;
                    foreach (var d in now.Except(old))
                        UsbDeviceAdded?.Invoke(this, d);
                    foreach (var d in old.Except(now))
                        UsbDeviceRemoved?.Invoke(this, d);
                }
            });
            _log.LogInformation("macOS USB serial port watcher started.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// `ioreg -r -c IOUSBHostDevice -l -w0` prints each USB device with its properties, followed
        /// by its subtree, where the serial driver's IOSerialBSDClient names the callout port; so a
        /// port belongs to the device line printed last before it.
        /// </summary>
        private static List<UsbSerialDevice> Scan()
        {
            var found = new List<UsbSerialDevice>();
            UsbSerialDevice? device = null;
            using var ioreg = Process.Start(new ProcessStartInfo("ioreg", "-r -c IOUSBHostDevice -l -w0") { RedirectStandardOutput = true })!;
            while (ioreg.StandardOutput.ReadLine() is { } line)
            {
                if (line.Contains("<class IOUSBHostDevice,"))
                {
                    device = new UsbSerialDevice();
                    continue;
                }
                var property = Regex.Match(line, "\"([^\"]+)\" = \"?([^\"]*)\"?$");
                if (device == null || !property.Success)
                    continue;
                var value = property.Groups[2].Value;
                switch (property.Groups[1].Value)
                {
                    case "idVendor": device.VendorID = ushort.Parse(value); break;
                    case "idProduct": device.ProductID = ushort.Parse(value); break;
                    case "USB Serial Number": device.SerialNumber = value; break;
                    case "USB Product Name": device.ProductName = value; break;
                    case "IOCalloutDevice" when device.VendorID == LevelerConstants.LevelerVid && device.ProductID == LevelerConstants.LevelerPid:
                        found.Add(new UsbSerialDevice
                        {
                            ProductName = device.ProductName,
                            SerialNumber = device.SerialNumber,
                            SerialPort = value,
                            VendorID = device.VendorID,
                            ProductID = device.ProductID,
                        });
                        break;
                }
            }
            ioreg.WaitForExit();
            return found;
        }

        public void Dispose()
        {
            _cts.Cancel();
        }
    }
}
