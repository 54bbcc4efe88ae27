/*
 * Checks the first screen: the device list scanning, with an About button and no Debug entry, and
 * the About popup with its version and contact lines, which back closes to return to the scanning
 * list.
 */
using Xunit;

namespace BT.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheDeviceListScanningAndAbout()
        {
            using var app = new AppRun("[]");
            string screen = app.WaitFor("Bluetooth Devices", "Scanning", "About");
            Assert.DoesNotContain("Debug", screen);
        }

        [Fact]
        public void AboutOpensThePopupAndBackReturnsToTheList()
        {
            using var app = new AppRun("[]");
            app.WaitFor("About");
            string about = app.Do("tap About");
            Assert.Contains("Fuel Master V3.6", about);
            Assert.Contains("https://www.company.example", about);
            Assert.Contains("+10000000000", about);
            Assert.Contains("info@company.example", about);
            Assert.Contains("Scanning", app.Do("back"));
        }
    }
}
