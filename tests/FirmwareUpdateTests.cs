/*
 * Exercises the firmware write through DeviceInterface. Each version is read by opening the device
 * by its own ID, an NXP image is taken from a bundled package and written, and a write to an
 * absent device is checked. The progress callback is registered before upgrade_firmware_process,
 * which calls it during the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using PelraNex.Utility;
using Xunit;
using static PelraNex.Tests.SimulatedDevices;

namespace PelraNex.Tests
{
    public class FirmwareUpdateTests
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ProgressCallback(int percent);

        private static string ReadVersion(VidPid id, bool nxp)
        {
            IntPtr handle = Common._device.OpenDev(Vid(id), Pid(id), 0, 0, 4, 91, 0, 0);
            Assert.NotEqual(IntPtr.Zero, handle);
            string version = Common._device.GetDevFWVer(handle, nxp, 4);
            Common._device.CloseDev(handle);
            return version;
        }

        /// <summary>
        /// The version check finds the receiver's NXP part behind the package; the package's NXP
        /// image, written line by line to a file as UpgradeWindow does, is written through
        /// DeviceInterface with rising progress, and the part then reads the package's version.
        /// </summary>
        [Fact]
        public void OutdatedPartIsWrittenFromThePackageAndReadsTheNewVersion()
        {
            VidPid uma = Common.Uma_Dongle_VidPid;
            UpdateInfo package = Package("HyperPollingWirelessDongle");
            // The flash version equals the package's, so only the NXP part is behind.
            Attach(Device(uma, "normal", "1.02.00", package.GetFlashFWVer(1)));

            // The versions are compared as text, which orders them correctly as long as every part
            // has the same digit count, e.g. "1.02.00" before "1.03.00".
            Assert.True(string.Compare(ReadVersion(uma, true), package.GetDevFWVer(1)) < 0);
            Assert.Equal(0, string.Compare(ReadVersion(uma, false), package.GetFlashFWVer(1)));

            string hexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fw.hex");
            using (StreamWriter writer = new StreamWriter(hexPath))
            {
                // GetDevFWLineNum counts Line0, Line1 and so on up to the first missing key, so
                // every stored line is written in order.
                for (int i = 0; i < package.GetDevFWLineNum(1); i++)
                {
                    writer.WriteLine(package.GetDevFWLine(1, i));
                }
            }
            List<int> progress = new List<int>();
            ProgressCallback callback = percent => progress.Add(percent);
            DeviceInterface.upgrade_progress_percent(Marshal.GetFunctionPointerForDelegate(callback));

            Result result = DeviceInterface.upgrade_firmware_process(Convert.ToUInt16(uma.strVID, 16), Convert.ToUInt16(uma.strPID, 16), hexPath, 2, UpdateType.UpdateType_110E);
            // The native side holds only a function pointer; keeping the delegate alive up to here
            // stops the garbage collector from freeing it while the writer still calls back.
            GC.KeepAlive(callback);

            Assert.Equal(Result.SUCCESS, result);
            Assert.Equal(100, progress[progress.Count - 1]);
            // A set drops duplicates, so equal counts mean no percentage was reported twice.
            Assert.Equal(progress.Count, new SortedSet<int>(progress).Count);
            Assert.Equal(package.GetDevFWVer(1), ReadVersion(uma, true));
            Assert.Equal(package.GetFlashFWVer(1), ReadVersion(uma, false));
        }

        /// <summary>
        /// A device unplugged before the write: UpgradeWindow shows the unplug error for NO_DEVICE.
        /// </summary>
        [Fact]
        public void WritingToAMissingDeviceAnswersNoDevice()
        {
            Attach(Device(Common.Zia_Dongle_VidPid, "normal", "1.02.00", "1.04.00"));
            VidPid mouse = Common.Cobra_Pro_VidPid;
            // Only Zia is attached, so the Cobra Pro is not found and the writer answers
            // NO_DEVICE.
            Result result = DeviceInterface.upgrade_firmware_process(Convert.ToUInt16(mouse.strVID, 16), Convert.ToUInt16(mouse.strPID, 16), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flashfw.hex"), 3, UpdateType.UpdatetType_FLASH);
            Assert.Equal(Result.NO_DEVICE, result);
        }
    }
}
