using System;
using System.Runtime.InteropServices;

namespace PelraNex.Utility
{
    /// <summary>
    /// What the native library's firmware writer answers.
    /// </summary>
    public enum Result
    {
        SUCCESS = 0,
        NO_DEVICE = 1,
        BAD_IMAGE = 2
    }

    /// <summary>
    /// The part that an image is written to: the NXP controller or the flash.
    /// </summary>
    public enum UpdateType
    {
        UpdateType_110E = 0,
        UpdatetType_FLASH = 1
    }

    /// <summary>
    /// How the device being flashed is reached: directly, as a receiver, or through its receiver.
    /// </summary>
    public enum DevType
    {
        DevType_Normal = 0,
        DevType_Dongle = 1,
        DevType_DongleToDev = 2
    }

    /// <summary>
    /// The firmware writer of the vendor's native device library.
    /// </summary>
    public static class DeviceInterface
    {
        /// <summary>
        /// Registers a cdecl void(int percent) callback that the writer calls as it goes.
        /// </summary>
        [DllImport(Device.DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void upgrade_progress_percent(IntPtr callback);

        /// <summary>
        /// Writes the Intel HEX image at hexPath to the part that type names of the device vid:pid.
        /// </summary>
        [DllImport(Device.DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Result upgrade_firmware_process(ushort vid, ushort pid, string hexPath, int devNum, UpdateType type);

        [DllImport(Device.DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setdevtyppe(DevType type);
    }
}
