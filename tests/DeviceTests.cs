/*
 * Checks the probe that finds a device either by its own ID or, while it is in its bootloader,
 * through the bootloader ID plus its product ID.
 */
using System;
using PelraNex.Utility;
using Xunit;
using static PelraNex.Tests.SimulatedDevices;

namespace PelraNex.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// The windows' probe: the device by its own ID, else through the bootloader ID with its
        /// product ID, which then leaves the bootloader.
        /// </summary>
        [Fact]
        public void ReceiverIsFoundByItsOwnIdOrThroughTheBootloader()
        {
            VidPid uma = Common.Uma_Dongle_VidPid, zia = Common.Zia_Dongle_VidPid, bl = Common.BL_VidPid;
            Attach(Device(uma, "normal", "1.03.00", "1.05.00"), Device(zia, "bl", "1.02.00", "1.04.00"));

            Assert.True(Common._device.IsExist(Vid(uma), Pid(uma), null, 0));
            // While it is in its bootloader, Zia does not answer by its own ID.
            Assert.False(Common._device.IsExist(Vid(zia), Pid(zia), null, 0));
            Assert.False(Common._device.IsExist(Vid(Common.Cobra_Pro_VidPid), Pid(Common.Cobra_Pro_VidPid), null, 0));
            // Uma runs in normal mode, so the bootloader ID with Uma's product ID finds nothing.
            Assert.Equal(IntPtr.Zero, Common._device.OpenDev(Vid(bl), Pid(bl), Convert.ToUInt16(uma.strPID, 16), 2.0f, 12, 91, 0, 0));

            IntPtr handle = Common._device.OpenDev(Vid(bl), Pid(bl), Convert.ToUInt16(zia.strPID, 16), 2.0f, 12, 91, 0, 0);
            Assert.NotEqual(IntPtr.Zero, handle);
            // After AbortBL, Zia answers by its own ID again.
            Common._device.AbortBL(handle);
            Assert.True(Common._device.IsExist(Vid(zia), Pid(zia), null, 0));
        }
    }
}
