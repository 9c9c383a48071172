/*
 * Drives DeviceListener.Process with hand-built device-change messages and records every
 * RaiseDeviceEvent. Start is never called, so no window is registered and hwnd is passed as zero;
 * Process reads only the message, wParam and the buffer behind lParam. xUnit builds a new instance
 * for each test, so _events starts empty in each one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PelraNex.Utility;
using Xunit;

namespace PelraNex.Tests
{
    public class DeviceListenerTests
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private readonly DeviceListener _listener = new DeviceListener();
        private readonly List<DeviceListenerEvent> _events = new List<DeviceListenerEvent>();

        public DeviceListenerTests()
        {
            _listener.RaiseDeviceEvent += (sender, e) => _events.Add(e);
        }

        /// <summary>
        /// Sends a WM_DEVICECHANGE whose lParam is a DEV_BROADCAST_DEVICEINTERFACE naming the
        /// interface: size, type 5, reserved, class GUID, then the UTF-16 name.
        /// </summary>
        private void Send(int msg, int change, string interfaceName)
        {
            byte[] name = System.Text.Encoding.Unicode.GetBytes(interfaceName + "\0");
            // 28 is the offset of dbcc_name: three 4-byte ints and a 16-byte GUID. It matches the
            // Marshal.OffsetOf that Process uses, and the trailing NUL ends the string it reads.
            IntPtr lParam = Marshal.AllocHGlobal(28 + name.Length);
            try
            {
                Marshal.WriteInt32(lParam, 0, 28 + name.Length);
                Marshal.WriteInt32(lParam, 4, 5);
                Marshal.WriteInt32(lParam, 8, 0);
                Marshal.Copy(new Guid("4D1E55B2-F16F-11CF-88CB-001111000030").ToByteArray(), 0, lParam + 12, 16);
                Marshal.Copy(name, 0, lParam + 28, name.Length);
                bool handled = false;
                _listener.Process(IntPtr.Zero, msg, new IntPtr(change), lParam, ref handled);
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }

        private static string InterfaceName(VidPid id)
        {
            // The IDs are lowercased to check that matching ignores case: for Zia the name carries
            // "vid_f1e0&pid_0102", and the regex and the OrdinalIgnoreCase comparison still match
            // it to "F1E0" and "0102".
            return @"\\?\HID#vid_" + id.strVID.ToLowerInvariant() + "&pid_" + id.strPID.ToLowerInvariant() + "&MI_00#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        }

        [Fact]
        public void ArrivalAndRemovalOfARegisteredDeviceRaiseEventsWithTheRegisteredInstance()
        {
            _listener.AddDevice(Common.Zia_Dongle_VidPid);

            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, InterfaceName(Common.Zia_Dongle_VidPid));
            Send(WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE, InterfaceName(Common.Zia_Dongle_VidPid));

            Assert.Equal(2, _events.Count);
            Assert.True(_events[0].IsConnected());
            Assert.False(_events[1].IsConnected());
            Assert.All(_events, e => Assert.Same(Common.Zia_Dongle_VidPid, e.GetVidPid()));
        }

        [Fact]
        public void UnregisteredDevicesOtherMessagesAndAnythingAfterRemoveAllRaiseNothing()
        {
            _listener.AddDevice(Common.Uma_Dongle_VidPid);

            // Each of these sends fails one filter: Zia is not registered, 0x0001 is not
            // WM_DEVICECHANGE, 0x0007 is neither an arrival nor a removal, and after RemoveAll the
            // list is empty. RemoveAll skips unregistering because Start never set a handle.
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, InterfaceName(Common.Zia_Dongle_VidPid));
            Send(0x0001, DBT_DEVICEARRIVAL, InterfaceName(Common.Uma_Dongle_VidPid));
            Send(WM_DEVICECHANGE, 0x0007, InterfaceName(Common.Uma_Dongle_VidPid));
            _listener.RemoveAll();
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, InterfaceName(Common.Uma_Dongle_VidPid));

            Assert.Empty(_events);
        }
    }
}
