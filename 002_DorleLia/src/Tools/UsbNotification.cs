/*
 * Registers a window handle for USB device-interface notifications. It marshals a broadcast filter
 * into unmanaged memory and passes it to user32's RegisterDeviceNotification.
 */
using System;
using System.Runtime.InteropServices;

namespace DorleLia.Tools
{
    /// <summary>
    /// Asks Windows to send WM_DEVICECHANGE to a window when a USB device arrives or leaves.
    /// </summary>
    public static class UsbNotification
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// The USB device interface class; the filter asks only for devices of this class.
        /// </summary>
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// Holds the start of the variable-length device name, which a filter leaves unused.
            /// </summary>
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        public static void RegisterUsbDeviceNotification(IntPtr hwnd)
        {
            var filter = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE,
            };
            // Windows reads the filter's size from this field, so it is set from the marshalled
            // size of the struct.
            filter.dbcc_size = Marshal.SizeOf(filter);
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            try
            {
                // false because the fresh buffer holds no earlier structure to free.
                Marshal.StructureToPtr(filter, buffer, false);
                RegisterDeviceNotification(hwnd, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
