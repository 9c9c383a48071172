/*
 * Tests the UpdateInfo objects that SimulatedDevices.Package builds for named devices. The
 * receiver package holds both an NXP and a flash image, each with a version and three lines, while
 * the mouse package holds flash only.
 */
using PelraNex.Utility;
using Xunit;
using static PelraNex.Tests.SimulatedDevices;

namespace PelraNex.Tests
{
    public class UpdateInfoTests
    {
        [Fact]
        public void ReceiverPackageCarriesAnNxpAndAFlashImage()
        {
            UpdateInfo package = Package("HyperPollingWirelessDongle");

            Assert.True(package.IsUpdateNxpFW(1));
            Assert.True(package.IsUpdateFlashFW(1));
            Assert.Equal("1.03.00", package.GetDevFWVer(1));
            Assert.Equal("1.05.00", package.GetFlashFWVer(1));
            Assert.Equal(3u, package.GetDevFWLineNum(1));
            Assert.Equal(3u, package.GetFlashFWLineNum(1));
            Assert.Equal(":07000000312E30332E3030A9", package.GetDevFWLine(1, 1));
            // Line index 2 of the flash image is the Intel HEX end-of-file record.
            Assert.Equal(":00000001FF", package.GetFlashFWLine(1, 2));
        }

        [Fact]
        public void MousePackageCarriesFlashOnly()
        {
            UpdateInfo package = Package("ViperV3HyperSpeed");

            Assert.False(package.IsUpdateNxpFW(1));
            // A package without an NXP image still answers the line-count query, reporting zero
            // lines.
            Assert.Equal(0u, package.GetDevFWLineNum(1));
            Assert.True(package.IsUpdateFlashFW(1));
            Assert.Equal("1.02.00", package.GetFlashFWVer(1));
            Assert.Equal(3u, package.GetFlashFWLineNum(1));
        }
    }
}
