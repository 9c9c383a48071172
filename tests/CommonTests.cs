/*
 * Checks the shared helpers in Common: reading a receiver's paired mouse, which also sets
 * PairedDongle and IsWilmaT2, and ending and restarting the companion app. Attach describes the
 * attached devices in the file that IXTELIN_DEVICE_FILE names. CloseAnne must run before OpenAnne,
 * because only CloseAnne records the path that OpenAnne starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using PelraNex.Utility;
using Xunit;
using static PelraNex.Tests.SimulatedDevices;

namespace PelraNex.Tests
{
    public class CommonTests
    {
        [Fact]
        public void PairedMouseIsReadFromTheReceiver()
        {
            VidPid uma = Common.Uma_Dongle_VidPid;
            Attach(Device(uma, "normal", "1.03.00", "1.05.00", Common.Viper_V3_HyperSpeed_VidPid.strPID));

            // The receiver reports paired PID "0204". High byte first, that is {0x02, 0x04}, which
            // formats back to "0204", the Viper V3 HyperSpeed PID, so IsWilmaT2 is set.
            Assert.Equal(new byte[] { 0x02, 0x04 }, Common.GetPairedMousePIDBytes(uma));
            Assert.Same(uma, Common.PairedDongle);
            Assert.True(Common.IsWilmaT2);

            Attach(Device(uma, "normal", "1.03.00", "1.05.00", Common.Basilisk_V3_Pro_Dongle_VidPid.strPID));
            // Paired "0301" gives {0x03, 0x01}; "0301" is not "0204", so the flag is cleared
            // again.
            Assert.Equal(new byte[] { 0x03, 0x01 }, Common.GetPairedMousePIDBytes(uma));
            Assert.False(Common.IsWilmaT2);
        }

        [Fact]
        public void ReceiverThatDoesNotAnswerGivesTwoZeroBytes()
        {
            Attach(Device(Common.Uma_Dongle_VidPid, "normal", "1.03.00", "1.05.00", Common.Viper_V3_HyperSpeed_VidPid.strPID));

            // Zia is not attached, so OpenDev fails and the zero bytes stay; PairedDongle is still
            // set, because it is assigned before the open.
            Assert.Equal(new byte[] { 0, 0 }, Common.GetPairedMousePIDBytes(Common.Zia_Dongle_VidPid));
            Assert.Same(Common.Zia_Dongle_VidPid, Common.PairedDongle);
            Assert.False(Common.IsWilmaT2);
        }

        /// <summary>
        /// The companion app is a copy of bash under the app's process name; BASH_ENV makes the
        /// copy that OpenAnne starts leave a marker file.
        /// </summary>
        [Fact]
        public void CompanionAppIsClosedAndReopenedFromItsPath()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "anne");
            string app = Path.Combine(folder, "IxtelinAnne");
            string marker = Path.Combine(folder, "reopened");
            Directory.CreateDirectory(folder);
            File.Delete(marker);
            File.Copy("/bin/bash", app, true);
            File.WriteAllText(Path.Combine(folder, "env.sh"), "touch '" + marker + "'\n");

            // Standard input is redirected but never written, so read keeps the copy running for
            // up to 30 seconds, long enough for CloseAnne to find it by name.
            ProcessStartInfo start = new ProcessStartInfo(app, "-c \"read -t 30 line\"") { UseShellExecute = false, RedirectStandardInput = true };
            using (Process running = Process.Start(start))
            {
                Common.CloseAnne();
                Assert.True(running.WaitForExit(5000));
            }

            Environment.SetEnvironmentVariable("BASH_ENV", Path.Combine(folder, "env.sh"));
            try
            {
                Common.OpenAnne();
                Stopwatch watch = Stopwatch.StartNew();
                while (!File.Exists(marker) && watch.ElapsedMilliseconds < 5000)
                {
                    System.Threading.Thread.Sleep(50);
                }
                Assert.True(File.Exists(marker));
            }
            finally
            {
                // Cleared so later processes don't run the marker script; the CloseAnne after it
                // ends the reopened copy.
                Environment.SetEnvironmentVariable("BASH_ENV", null);
                Common.CloseAnne();
            }
        }
    }
}
