using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelraNex.Utility
{
    /// <summary>
    /// The device IDs and the state that the windows hand on to each other.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Placeholder IDs: one vendor ID, a distinct product ID a device.
        /// </summary>
        private const string VID = "F1E0";

        public static readonly VidPid Uma_Dongle_VidPid = new VidPid(VID, "0101");
        public static readonly VidPid Zia_Dongle_VidPid = new VidPid(VID, "0102");
        public static readonly VidPid Basilisk_V3_Pro_VidPid = new VidPid(VID, "0201");
        public static readonly VidPid DeathAdder_V3_Pro_VidPid = new VidPid(VID, "0202");
        public static readonly VidPid Viper_V2_Pro_VidPid = new VidPid(VID, "0203");
        public static readonly VidPid Viper_V3_HyperSpeed_VidPid = new VidPid(VID, "0204");
        public static readonly VidPid Cobra_Pro_VidPid = new VidPid(VID, "0205");
        /// <summary>
        /// The IDs under which a receiver reports the mouse paired with it.
        /// </summary>
        public static readonly VidPid Basilisk_V3_Pro_Dongle_VidPid = new VidPid(VID, "0301");
        public static readonly VidPid DeathAdder_V3_Pro_Dongle_VidPid = new VidPid(VID, "0302");
        public static readonly VidPid Viper_V2_Pro_Dongle_VidPid = new VidPid(VID, "0303");
        public static readonly VidPid Cobra_Pro_Dongle_VidPid = new VidPid(VID, "0305");
        /// <summary>
        /// Every device in its bootloader shows this ID.
        /// </summary>
        public static readonly VidPid BL_VidPid = new VidPid(VID, "0F00");

        /// <summary>
        /// The process name of the companion app that CloseAnne ends and OpenAnne restarts.
        /// </summary>
        private const string AnneProcessName = "IxtelinAnne";
        private static string _annePath;

        public static Device _device = new Device();

        public static VidPid CurrentDevice;
        public static VidPid PairedDevice;
        public static VidPid PairedDongle;
        public static CheckType CurrentType;
        public static string CurrentDeviceName;
        public static bool ExtraStep;
        public static bool UpgradeAnotherDongle;
        public static bool UpgradeAnotherMouse;
        /// <summary>
        /// Set when the mouse paired with PairedDongle is the Viper V3 HyperSpeed.
        /// </summary>
        public static bool IsWilmaT2;
        public static List<string> _upgradedList = new List<string>();
        public static List<string> _upgradedMouseList = new List<string>();

        /// <summary>
        /// Asks the receiver for the product ID of its paired mouse, high byte first, and records
        /// the receiver as PairedDongle. Two zero bytes when the receiver does not answer.
        /// </summary>
        public static byte[] GetPairedMousePIDBytes(VidPid dongle)
        {
            byte[] pid = new byte[2];
            PairedDongle = dongle;
            IntPtr handle = _device.OpenDev(Convert.ToUInt32(dongle.strVID, 16), Convert.ToUInt32(dongle.strPID, 16), 0, 0, 4, 91, 0, 0);
            if (handle != IntPtr.Zero)
            {
                pid = _device.GetPairedPID(handle);
                _device.CloseDev(handle);
            }
            IsWilmaT2 = string.Format("{0:X2}{1:X2}", pid[0], pid[1]) == Viper_V3_HyperSpeed_VidPid.strPID;
            return pid;
        }

        /// <summary>
        /// Ends the running companion app and remembers its executable for OpenAnne.
        /// </summary>
        public static void CloseAnne()
        {
            foreach (Process process in Process.GetProcessesByName(AnneProcessName))
            {
                _annePath = process.MainModule.FileName;
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Starts the companion app that CloseAnne ended; does nothing when none was.
        /// </summary>
        public static void OpenAnne()
        {
            if (!string.IsNullOrEmpty(_annePath))
            {
                Process.Start(_annePath);
            }
        }
    }
}
