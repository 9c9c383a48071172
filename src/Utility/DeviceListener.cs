using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PelraNex.Utility
{
    /// <summary>
    /// Watches for registered devices to arrive or leave. A window starts it with its handle and
    /// hands it every window message; for a registered device it raises RaiseDeviceEvent with the
    /// registered instance.
    /// </summary>
    public class DeviceListener
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
        private static readonly Regex VidPidPattern = new Regex(@"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);

        /// <summary>
        /// Filled from a BackgroundWorker while the UI thread reads it, so it is used under a lock.
        /// </summary>
        private readonly List<VidPid> _devices = new List<VidPid>();
        private IntPtr _notificationHandle = IntPtr.Zero;

        public event EventHandler<DeviceListenerEvent> RaiseDeviceEvent;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public char dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public void AddDevice(VidPid vidPid)
        {
            lock (_devices)
            {
                if (!_devices.Contains(vidPid))
                {
                    _devices.Add(vidPid);
                }
            }
        }

        /// <summary>
        /// Registers the window for arrivals and removals of HID device interfaces.
        /// </summary>
        public void Start(IntPtr hwnd)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = GUID_DEVINTERFACE_HID;
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                _notificationHandle = RegisterDeviceNotification(hwnd, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Forgets every registered device and unregisters the window.
        /// </summary>
        public void RemoveAll()
        {
            lock (_devices)
            {
                _devices.Clear();
            }
            if (_notificationHandle != IntPtr.Zero)
            {
                UnregisterDeviceNotification(_notificationHandle);
                _notificationHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Takes a window message. An arrival or removal of a device interface whose name carries
        /// the VID and PID of a registered device raises RaiseDeviceEvent; everything else passes.
        /// </summary>
        public void Process(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            long eventType = wParam.ToInt64();
            if (msg != WM_DEVICECHANGE || (eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE)
                || lParam == IntPtr.Zero || Marshal.ReadInt32(lParam, 4) != DBT_DEVTYP_DEVICEINTERFACE)
            {
                return;
            }
            int nameOffset = Marshal.OffsetOf(typeof(DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name").ToInt32();
            Match match = VidPidPattern.Match(Marshal.PtrToStringUni(new IntPtr(lParam.ToInt64() + nameOffset)));
            if (!match.Success)
            {
                return;
            }
            VidPid device;
            lock (_devices)
            {
                device = _devices.Find(d => string.Equals(d.strVID, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(d.strPID, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            }
            if (device != null)
            {
                RaiseDeviceEvent?.Invoke(this, new DeviceListenerEvent(device, eventType == DBT_DEVICEARRIVAL));
            }
        }
    }
}
