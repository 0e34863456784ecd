/*
 * Stand-in for the native USB event watcher library (UsbEventWatcher.Linux-<arch>.so and
 * LevelerUsbEventWatcher.Linux-<arch>.so) that the sensor (DrabeLix.SensorInterface) and leveler (DrabeLix.LevelerInterface) USB watchers load.
 * Instead of watching udev it reports the devices named in the environment variable
 * USB_STANDIN_DEVICES as inserted, then blocks like the real watcher loop.
 *   USB_STANDIN_DEVICES="vid|pid|serial|product|port;vid|pid|serial|product|port"
 *   vid/pid are bare hex (e.g. 0483|A3C1 for the sensor, 303A|83D1 for the leveler),
 *   port is the serial port path (e.g. a socat pty link).
 */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Same layout as NativeHelperUsbDeviceData in DrabeLix.LevelerInterface/DrabeLix.SensorInterface UsbEvent/UsbWatcherLinux.cs (ANSI, sequential). */
typedef struct {
    char DeviceName[255];
    char DeviceSystemPath[511];
    char Product[255];
    char ProductDescription[255];
    char ProductID[255];
    char SerialNumber[255];
    char Vendor[255];
    char VendorDescription[255];
    char VendorID[255];
    char SerialPort[255];
} UsbDeviceData;

typedef void (*UsbDeviceCallback)(UsbDeviceData device);

static void copy_field(char *dst, size_t size, const char *src)
{
    strncpy(dst, src ? src : "", size - 1);
    dst[size - 1] = '\0';
}

void StartLinuxWatcher(UsbDeviceCallback inserted, UsbDeviceCallback removed)
{
    (void)removed;
    const char *env = getenv("USB_STANDIN_DEVICES");
    char *list = strdup(env ? env : "");
    char *entry_save = NULL;
    for (char *entry = strtok_r(list, ";", &entry_save); entry; entry = strtok_r(NULL, ";", &entry_save)) {
        const char *f[5] = { "", "", "", "", "" };
        int n = 0;
        /* strsep keeps empty fields, so "0483|A3C1||name|/dev/x" still lines up. */
        char *rest = entry;
        char *field;
        while (n < 5 && (field = strsep(&rest, "|")) != NULL)
            f[n++] = field;
        UsbDeviceData d;
        memset(&d, 0, sizeof d);
        copy_field(d.VendorID, sizeof d.VendorID, f[0]);
        copy_field(d.ProductID, sizeof d.ProductID, f[1]);
        copy_field(d.SerialNumber, sizeof d.SerialNumber, f[2]);
        copy_field(d.Product, sizeof d.Product, f[3]);
        copy_field(d.ProductDescription, sizeof d.ProductDescription, f[3]);
        copy_field(d.SerialPort, sizeof d.SerialPort, f[4]);
        copy_field(d.DeviceName, sizeof d.DeviceName, f[4]);
        copy_field(d.DeviceSystemPath, sizeof d.DeviceSystemPath, f[4]);
        inserted(d);
    }
    free(list);
    for (;;)
        pause();
}
