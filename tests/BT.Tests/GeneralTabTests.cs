/*
 * Drives the app through AppRun against one simulated sensor and checks the screen that opens
 * after connecting: the password popup, the live data block, the Set Empty and Set Full questions,
 * the Modify ID dialog, MAC copying and the disconnect question. Each test builds the device list
 * as JSON, connects by tapping the row's text, then sends text commands (tap, type, answer, tab,
 * back) and waits for screen text. The last test calls BluetoothTarget's frame builder and checker
 * directly instead.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BT.Class;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Simulation;
using Xunit;

namespace BT.Tests
{
    public class GeneralTabTests
    {
        /// <summary>
        /// A sensor object without its closing brace, so callers can append further JSON fields;
        /// every use must add the closing brace itself.
        /// </summary>
        private const string Sensor = "{\"kind\":\"sensor\",\"fuelId\":1001,\"mac\":\"C8:47:8C:00:10:01\"";

        /// <summary>
        /// Starts the app with the one sensor plus the given fields and connects to it, returning
        /// once the screen shows "Version: V"; the caller disposes the returned app.
        /// </summary>
        private static AppRun Open(string fields = "")
        {
            var app = new AppRun("[" + Sensor + fields + "}]");
            app.Connect("ID:1001", "Version: V");
            return app;
        }

        [Fact]
        public void WrongPasswordOpensThePopupAndTheSensorsDigitsStartTheData()
        {
            // The sensor has its own password, so connecting stops at the Password Validation
            // popup instead of the data screen.
            using var app = new AppRun("[" + Sensor + ",\"password\":\"87654321\"}]");
            app.Connect("ID:1001", "Password Validation");
            app.Do("type passwordEntry 8765");
            // Length is checked before content: four digits fail on length, eight characters with
            // a letter fail on being digits, and after each alert the popup is still open.
            Assert.Contains("Password must be at least 8 characters long.", app.Do("tap Submit"));
            app.Do("answer OK");
            app.Do("type passwordEntry 8765432a");
            Assert.Contains("Password must be 8 digits.", app.Do("tap Submit"));
            app.Do("answer OK");
            Assert.Contains("Password Validation", app.Do("show"));
            app.Do("type passwordEntry 87654321");
            app.Do("tap Submit");
            // Only the sensor's own eight digits close the popup; the version, empty frequency and
            // MAC then appear, showing that the data read has begun.
            string screen = app.WaitFor("Version: V1", "Empty Frequency: 12000 Hz", "C8:47:8C:00:10:01");
            Assert.DoesNotContain("Password Validation", screen);
        }

        [Fact]
        public void LiveDataShowsTheSensorAndFollowsIt()
        {
            using var app = Open(",\"voltage\":7.25,\"temperature\":23.5,\"version\":1.2,\"frequency\":9000,\"emptyFrequency\":12000," +
                "\"fullFrequency\":6000,\"pcbFrequency\":14500,\"broadcastProtocol\":1");
            // Waits for values late in the data block, so the whole block has been read before the
            // checks below.
            string screen = app.WaitFor("PCB Frequency: 14500 Hz", "C8:47:8C:00:10:01", "Broadcast Protocol: 1");
            // The expected fuel fits (empty − frequency)/(empty − full): (12000 − 9000)/(12000 −
            // 6000) = 50%, with volume 2500; "Version: V1.2\n" ends in a newline so that a longer
            // version string would not match.
            foreach (string text in new[] { "Voltage: 7.25V", "Temperature: 23.50 ℃", "Version: V1.2\n", "Full Frequency: 6000 Hz",
                "Empty Frequency: 12000 Hz", "Frequency: 9000 Hz", "Fuel: 50.00%", "Volume: 2500", "Time: 20" })
            {
                Assert.Contains(text, screen);
            }
            // A change of the simulated frequency must show without any tap: 7500 Hz gives (12000
            // − 7500)/6000 = 75% and volume 3750.
            app.Device<SimulatedSensor>().Frequency = 7500;
            app.WaitFor("Frequency: 7500 Hz", "Fuel: 75.00%", "Volume: 3750");
        }

        [Fact]
        public void SetEmptyAndSetFullTakeTheCurrentFrequencyAfterYes()
        {
            using var app = Open(",\"frequency\":9000,\"emptyFrequency\":12000,\"fullFrequency\":6000");
            var sensor = app.Device<SimulatedSensor>();
            // No to Set Empty must leave the empty frequency as it was; Yes to Set Full writes the
            // current 9000 Hz as the full frequency.
            app.Do("tap Set Empty");
            app.Do("answer No");
            app.Do("tap Set Full");
            app.Do("answer Yes");
            app.WaitFor("Full Frequency: 9000 Hz");
            Assert.Equal(12000, sensor.EmptyFrequency);
            app.Do("tap Set Empty");
            app.Do("answer Yes");
            // With empty now equal to the current frequency, fuel is 0.00%.
            app.WaitFor("Empty Frequency: 9000 Hz", "Fuel: 0.00%");
        }

        [Fact]
        public void ModifyFuelIdChangesTheSensorAndTheNextOfferFollowsConfig()
        {
            try
            {
                using var app = Open();
                // The ID dialog starts at the current fuel ID and + and - step it by one: two
                // presses give 1003, one minus gives 1002.
                Assert.Contains("newFuelId: [1001]", app.Do("tap Modify ID"));
                app.Do("tap +");
                Assert.Contains("newFuelId: [1003]", app.Do("tap +"));
                Assert.Contains("newFuelId: [1002]", app.Do("tap -"));
                app.Do("tap Confrim");
                // After confirming, the success alert shows, the dialog is gone and the new ID
                // 1002 is both on screen and in the simulated sensor.
                string screen = app.WaitFor("Successful operation.", "1002\n");
                Assert.DoesNotContain("newFuelId", screen);
                Assert.Equal(1002, app.Device<SimulatedSensor>().FuelId);
                app.Do("answer OK");
                // Set ID followed by + changes what Modify ID offers next: 1003 instead of the
                // sensor's 1002.
                app.Do("tap Set ID");
                app.Do("tap +");
                app.Do("back");
                Assert.Contains("newFuelId: [1003]", app.Do("tap Modify ID"));
            }
            finally
            {
                // Config is static, so the values changed through Set ID are reset here for the
                // tests that follow.
                Config.IsAutoID = false;
                Config.ID = 0;
            }
        }

        [Fact]
        public async Task MacIsCopiedWithColonsFromTheLabelAndWithoutFromTheButton()
        {
            using var app = Open();
            app.WaitFor("C8:47:8C:00:10:01");
            // Tapping the MAC label copies it with colons, while the Copy button copies the same
            // twelve hex digits without them.
            Assert.Contains("MAC address copied to clipboard!", app.Do("tap C8:47:8C:00:10:01"));
            Assert.Equal("C8:47:8C:00:10:01", await Xamarin.Essentials.Clipboard.GetTextAsync());
            app.Do("answer OK");
            Assert.Contains("MAC address copied to clipboard!", app.Do("tap Copy"));
            Assert.Equal("C8478C001001", await Xamarin.Essentials.Clipboard.GetTextAsync());
        }

        [Fact]
        public void BackAsksAndDisconnectReturnsToTheList()
        {
            using var app = Open();
            var sensor = app.Device<SimulatedSensor>();
            // Back does not disconnect at once: it asks, and No keeps the sensor connected.
            Assert.Contains("Do you want to disconnect", app.Do("tap Back"));
            app.Do("answer No");
            Assert.Equal(DeviceState.Connected, sensor.State);
            app.Do("tap Back");
            // Answering Disconnect drops the link and brings back the device list with the
            // sensor's row.
            app.Do("answer Disconnect");
            app.WaitFor("Bluetooth Devices", "ID:1001");
            Assert.Equal(DeviceState.Disconnected, sensor.State);
        }

        [Fact]
        public void AnswersWithNegativeValuesAndUnitsAreParsed()
        {
            using var app = Open(",\"calibration\":[[0,0,0],[5000,500,200]]");
            var sensor = app.Device<SimulatedSensor>();
            (sensor.Temperature, sensor.Voltage, sensor.TxPower, sensor.OutputMode) = (-12.5, 3.6, -20, 2);
            // A negative temperature and TX power and a fractional voltage must be read from the
            // sensor's answers and shown with their signs and units.
            app.WaitFor("Temperature: -12.50 ℃", "Voltage: 3.60V", "Version: V1\n");
            app.Do("tab Setting");
            // Output mode 2 shows as Volume(L) on the Setting tab, and the General tab then shows
            // the fuel as a volume with its unit.
            app.WaitFor("[-20 dBm]", "(x) Volume(L)");
            app.Do("tab General");
            app.WaitFor("Volume: 100 L");
        }

        [Fact]
        public void FramesAreBuiltAndCheckedWithTheirLengthAndCrc()
        {
            // An empty device list is enough here, since the frame functions are called directly.
            using var app = new AppRun("[]");
            var device = new BLEDevice { FuelIdHex = "00 03 E9" };
            byte[] getData = BluetoothTarget.CreateCommandBytes(device, CommandType.GetData.GetDescription());
            // The frame holds a leading 0x0C, a count, the three fuel ID bytes from FuelIdHex and
            // the command; the count 0x05 is the frame length 7 minus 2, and one parameter byte
            // makes an 8-byte frame with count 0x06.
            Assert.Equal(new byte[] { 0x0C, 0x05, 0x00, 0x03, 0xE9, 0x14, 0x0D }, getData);
            byte[] interval = BluetoothTarget.CreateCommandBytes(device, CommandType.SetBroadcastInterval.GetDescription(), "01");
            Assert.Equal(new byte[] { 0x0C, 0x06, 0x00, 0x03, 0xE9, 0x0E, 0x01, 0xF1 }, interval);
            // The CRC is taken over a range of the buffer: offset 1 and count 9 skip the leading
            // "x".
            Assert.Equal(0xA1, BluetoothTarget.CalculateCRC8(Encoding.ASCII.GetBytes("x123456789"), 1, 9));

            Assert.True(BluetoothTarget.IsPacketValid(getData));
            Assert.True(BluetoothTarget.IsPacketValid(interval));
            // Rejected: null, a four-byte frame, a wrong first byte (0x0D), a count of 0x06 on a
            // 7-byte frame, and a changed final byte.
            Assert.False(BluetoothTarget.IsPacketValid(null));
            Assert.False(BluetoothTarget.IsPacketValid(new byte[] { 0x0C, 0x02, 0x00, 0x00 }));
            Assert.False(BluetoothTarget.IsPacketValid(new byte[] { 0x0D, 0x05, 0x00, 0x03, 0xE9, 0x14, 0x0D }));
            Assert.False(BluetoothTarget.IsPacketValid(new byte[] { 0x0C, 0x06, 0x00, 0x03, 0xE9, 0x14, 0x0D }));
            Assert.False(BluetoothTarget.IsPacketValid(new byte[] { 0x0C, 0x05, 0x00, 0x03, 0xE9, 0x14, 0x0C }));
        }
    }
}
