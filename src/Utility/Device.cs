using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace PelraNex.Utility
{
    /// <summary>
    /// Reaches the devices through the vendor's native device library, and stops the services that
    /// hold them. The windows use the one instance in Common._device.
    /// </summary>
    public class Device
    {
        internal const string DllName = "IxtelinDevice";

        [DllImport(DllName, EntryPoint = "IsExist", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeIsExist(uint vid, uint pid, string serial, int index);

        [DllImport(DllName, EntryPoint = "OpenDev", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NativeOpenDev(uint vid, uint pid, ushort productPid, float timeout, int reportLength, int reportId, int usagePage, int usage);

        [DllImport(DllName, EntryPoint = "AbortBL", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeAbortBL(IntPtr handle);

        [DllImport(DllName, EntryPoint = "GetDevFWVer", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeGetDevFWVer(IntPtr handle, int nxp, byte target, StringBuilder version, int size);

        [DllImport(DllName, EntryPoint = "GetPairedPID", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NativeGetPairedPID(IntPtr handle, byte[] pid);

        [DllImport(DllName, EntryPoint = "CloseDev", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NativeCloseDev(IntPtr handle);

        /// <summary>
        /// Whether the device vid:pid is attached in normal mode.
        /// </summary>
        public bool IsExist(uint vid, uint pid, string serial, int index)
        {
            return NativeIsExist(vid, pid, serial, index) != 0;
        }

        /// <summary>
        /// Opens the device vid:pid, or, with the bootloader's IDs and a product ID, that product in
        /// its bootloader. Returns IntPtr.Zero when nothing opened.
        /// </summary>
        public IntPtr OpenDev(uint vid, uint pid, ushort productPid, float timeout, int reportLength, int reportId, int usagePage, int usage)
        {
            return NativeOpenDev(vid, pid, productPid, timeout, reportLength, reportId, usagePage, usage);
        }

        /// <summary>
        /// Leaves the bootloader, so the device returns in normal mode.
        /// </summary>
        public void AbortBL(IntPtr handle)
        {
            NativeAbortBL(handle);
        }

        /// <summary>
        /// The version of the NXP part, or of the flash part, as text such as "1.03.00"; empty when
        /// it could not be read.
        /// </summary>
        public string GetDevFWVer(IntPtr handle, bool nxp, byte target)
        {
            StringBuilder version = new StringBuilder(32);
            return NativeGetDevFWVer(handle, nxp ? 1 : 0, target, version, version.Capacity) != 0 ? version.ToString() : string.Empty;
        }

        /// <summary>
        /// The product ID of the mouse paired with an opened receiver, high byte first; two zero
        /// bytes when the receiver does not answer.
        /// </summary>
        public byte[] GetPairedPID(IntPtr handle)
        {
            byte[] pid = new byte[2];
            return NativeGetPairedPID(handle, pid) != 0 ? pid : new byte[2];
        }

        public void CloseDev(IntPtr handle)
        {
            NativeCloseDev(handle);
        }

        public void Delay(float milliseconds)
        {
            Thread.Sleep((int)milliseconds);
        }

        /// <summary>
        /// Asks the Windows service with this name or display name to stop when it runs. A service
        /// that is not installed is passed over.
        /// </summary>
        public void StopSvc(string name)
        {
            using (ServiceController service = new ServiceController(name))
            {
                try
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Status throws it when no such service is installed, Stop when the service
                    // can't be stopped; either way the next service and CloseAnne still run.
                }
            }
        }
    }
}
