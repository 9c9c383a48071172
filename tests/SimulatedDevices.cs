using System;
using System.IO;
using PelraNex.Utility;

namespace PelraNex.Tests
{
    /// <summary>
    /// Sets up the devices that the stand-in device library of stubs/ simulates, and reads the
    /// shipped firmware packages.
    /// </summary>
    internal static class SimulatedDevices
    {
        internal static readonly string StateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");

        internal static void Attach(params string[] devices)
        {
            Environment.SetEnvironmentVariable("IXTELIN_DEVICE_FILE", StateFile);
            File.WriteAllLines(StateFile, devices);
        }

        internal static string Device(VidPid id, string mode, string nxpVersion, string flashVersion, string pairedPid = "0000")
        {
            return string.Join(" ", id.strVID, id.strPID, mode, nxpVersion, flashVersion, pairedPid);
        }

        /// <summary>
        /// A firmware package as the build ships it beside the program.
        /// </summary>
        internal static UpdateInfo Package(string name)
        {
            return new UpdateInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FWResources", name + ".resources"));
        }

        internal static uint Vid(VidPid id)
        {
            return Convert.ToUInt32(id.strVID, 16);
        }

        internal static uint Pid(VidPid id)
        {
            return Convert.ToUInt32(id.strPID, 16);
        }
    }
}
