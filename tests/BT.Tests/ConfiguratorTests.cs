/*
 * Tests the configurator screens: a Calibrate tab whose bar and texts follow the simulated
 * device's frequency, a Setting tab that reads and saves the configuration, and the Back prompt.
 * Start builds the device from a JSON prefix with optional extra fields. The helpers reach into
 * the live Xamarin.Forms tree for the bar's height and the bound view models. The last test feeds
 * byte arrays straight to SensorProtocolHandler and SensorDataParser: buffers one byte short are
 * rejected, and whole ones decode into workParameters fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BT.Class;
using BT.ViewModels;
using Plugin.BLE.Simulation;
using Xamarin.Forms;
using Xunit;

namespace BT.Tests
{
    public class ConfiguratorTests
    {
        /// <summary>
        /// Left open after the last field, so Start can append more properties before closing it
        /// with "}]".
        /// </summary>
        private const string Configurator = @"[{ ""kind"": ""configurator"", ""name"": ""TalveRa-CFG 01"", ""serialNumber"": 2301001,
            ""firmware"": ""V3.30"", ""pcb"": ""V1.2"", ""address"": 3, ""filterTime"": 15, ""frequency"": 8000, ""emptyFrequency"": 12000,
            ""fullFrequency"": 4000, ""height"": 800, ""maxOutputVoltage"": 9000, ""minOutputVoltage"": 2000, ""sensorType"": 3 ";

        /// <summary>
        /// more must begin with a comma, as in the Save test that turns off sensorAnswers.
        /// </summary>
        private static AppRun Start(out SimulatedConfigurator device, string more = "")
        {
            var app = new AppRun(Configurator + more + "}]");
            device = app.Device<SimulatedConfigurator>();
            return app;
        }

        // The configurator's tabs: Calibrate (BarDisplayPage, bound to the BLEDevice) and Setting.
        private static TabbedPage Tabs() => (TabbedPage)((NavigationPage)Application.Current.MainPage).CurrentPage;

        /// <summary>
        /// Expects exactly one AbsoluteLayout under the Calibrate tab; Single throws otherwise.
        /// </summary>
        private static double BarHeight() =>
            Descendants(Tabs().Children[0]).OfType<AbsoluteLayout>().Single().HeightRequest;

        /// <summary>
        /// Goes depth first through LogicalChildren: each child, then everything under it.
        /// </summary>
        private static IEnumerable<Element> Descendants(Element element) =>
            element.LogicalChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        [Fact]
        public void CalibrateShowsLiveDataUntilTheSensorStopsAnswering()
        {
            using var app = Start(out var device);
            // 50% follows from 8000 Hz lying halfway between the empty 12000 Hz and the full 4000
            // Hz.
            app.Connect("TalveRa-CFG 01", "Sensor connected successfully", "SN:AG-2301001", "Firmware Version:V3.30",
                "12000Hz", "4000Hz", "50%", ":8000Hz");
            // Half of the bar's 337 span is 168.5, shown as 168.
            Assert.Equal(168, BarHeight());

            device.Frequency = 6000;
            string screen = app.WaitFor("75%", ":6000Hz");
            // The live line is a time stamp followed by the frequency.
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d:6000Hz$", RegexOptions.Multiline), screen);
            // At 6000 Hz the level is (12000 - 6000) / (12000 - 4000) = 75%, and 75% of 337 is
            // 252.75, shown as 253.
            Assert.Equal(253, BarHeight());
            // a level outside 0-100 % (the stand-in keeps it inside) gives the bar's ends
            var parameters = new SensorDataParser().workParameters;
            // LinearConvert is held to the output range, so 120 maps to 337 and -5 maps to 0.
            Assert.Equal((337, 0), (parameters.LinearConvert(120, 0, 100, 0, 337), parameters.LinearConvert(-5, 0, 100, 0, 337)));

            // A device that stops answering is reported as a lost sensor, a different message from
            // a lost Bluetooth link.
            device.SensorAnswers = false;
            app.WaitFor("Sensor has been disconnected");
        }

        [Fact]
        public void EmptyAndFullTakeTheCurrentFrequency()
        {
            using var app = Start(out var device);
            app.Connect("TalveRa-CFG 01", "Sensor connected successfully");
            device.Frequency = 10000;
            // Empty stores the current 10000 Hz as the empty frequency, so the level then shows
            // 0%.
            app.Do("tap Empty");
            app.WaitFor("Empty calibration successful. Sensor baseline recorded.");
            Assert.Equal(10000, device.EmptyFrequency);
            app.Do("answer OK");
            app.WaitFor("\n0%\n", "\n10000Hz\n");

            app.Do("tap Full");
            // Full fails while the frequency equals the new empty value of 10000 Hz, and the
            // device keeps 4000.
            app.WaitFor("Full calibration failed");
            Assert.Equal(4000, device.FullFrequency);
            app.Do("answer OK");

            // Waiting for the live 5000 Hz first makes sure Full reads the new frequency.
            device.Frequency = 5000;
            app.WaitFor(":5000Hz");
            app.Do("tap Full");
            app.WaitFor("Full calibration successful. Max threshold updated.");
            app.Do("answer OK");
            app.WaitFor("\n100%\n", "\n5000Hz\n");
        }

        [Fact]
        public void SettingReadsAllTheConfiguration()
        {
            using var app = Start(out _);
            app.Connect("TalveRa-CFG 01", "Sensor connected successfully");
            app.Do("tab Setting");
            // The device's 9000 and 2000 mV appear as 9 and 2 in LevelMaxLabel and LevelMinLabel.
            app.WaitFor("SN:AG-2301001", "V3.30", "V1.2", "AddressLabel: [3]", "FilterTimeLabel: [15]", "SensorOutputOptions: [Analog]",
                "LevelMaxLabel: [9]", "LevelMinLabel: [2]", "800 mm", "1500 Hz", "500 Hz", "AG-RS485");
        }

        [Fact]
        public void SaveWritesTheSettingsAndReadsThemAgain()
        {
            using var app = Start(out var device);
            app.Connect("TalveRa-CFG 01", "Sensor connected successfully");
            app.Do("tab Setting");
            app.WaitFor("AddressLabel: [3]", "800 mm");
            app.Do("type AddressLabel 7");
            app.Do("type FilterTimeLabel 20");
            app.Do("type LevelMinLabel 1");
            var viewModel = (SensorConfigViewModel)Tabs().Children[1].BindingContext;
            // Typing updates the Setting tab's view model before anything is saved.
            Assert.Equal((7, 20, (short)1), (viewModel.Address, viewModel.FilterTime, viewModel.LevelMin));

            // The sensor type is changed on the device only, so its new label after saving shows
            // that the screen read everything again.
            device.SensorType = 4;
            app.Do("tap Save");
            app.WaitFor("Settings saved successfully!.");
            app.Do("answer OK");
            app.WaitFor("AG-MA", "AddressLabel: [7]", "FilterTimeLabel: [20]", "LevelMinLabel: [1]", "800 mm", "1500 Hz");
            // Level min 1 is written as 1000 mV, while max voltage and height keep 9000 and 800.
            Assert.Equal((7, 20, 1000, 9000, 800), (device.Address, device.FilterTime, device.MinOutputVoltage, device.MaxOutputVoltage, device.Height));
        }

        [Fact]
        public void SaveRefusesBeforeTheSensorAnswersAndWithTheLinkDown()
        {
            using var app = Start(out var device, @", ""sensorAnswers"": false");
            // The device's sensor never answers, so only the Calibrate tab's text can be awaited.
            app.Connect("TalveRa-CFG 01", "Calibrate");
            app.Do("tab Setting");
            app.Do("tap Save");
            app.WaitFor("Sensor is not connected. Please check the connection and try again.");
            app.Do("answer OK");

            device.Connectable = false;
            app.Do("tab Calibrate");
            app.WaitFor("Bluetooth has been disconnected");
            app.Do("tab Setting");
            // The Calibrate tab's binding context holds the command queue, and its count before
            // and after Save shows that the refused Save queued nothing.
            var queue = ((BLEDevice)Tabs().Children[0].BindingContext).CommandQueueCache;
            int queued = queue.Count;
            app.Do("tap Save");
            app.WaitFor("The Bluetooth connection to the sensor has been lost.");
            Assert.Equal(queued, queue.Count);
        }

        [Fact]
        public void BackAsksAndDisconnectReturnsToTheList()
        {
            using var app = Start(out var device);
            app.Connect("TalveRa-CFG 01", "Sensor connected successfully");
            app.Do("tap Back");
            app.WaitFor("Do you want to disconnect TalveRa-CFG 01 and go back ?");
            // No keeps the screen, and only Disconnect returns to the list.
            app.Do("answer No");
            app.Do("tap Back");
            app.Do("answer Disconnect");
            app.WaitFor("Bluetooth Devices", "TalveRa-CFG 01");
            Assert.Equal(Plugin.BLE.Abstractions.DeviceState.Disconnected, device.State);
        }

        [Fact]
        public void AnswersAreReadOnlyWhenWhole()
        {
            var handler = new SensorProtocolHandler();
            // Both short answers come back as null.
            Assert.Null(handler.ParseResponsePacket(new byte[] { 0x3E, 0x01, 0x23 }));
            Assert.Null(handler.ParseResponsePacket(new byte[] { 0x31, 0x01, 0x23, 0x00, 0x00 }));
            var parser = new SensorDataParser();
            // The firmware version decides how wide the volume field is read, so it is set before
            // parsing.
            parser.workParameters.FirmwareVersion = "V3.30";
            // Each buffer is one byte short of the 34 and 30 bytes parsed below, and both are
            // rejected.
            Assert.False(parser.ParseEvent0x23Data(new byte[33]));
            Assert.False(parser.ParseEvent0x05Data(new byte[29]));

            // 42 %, 21.5 C, full 4000, empty 12000, 70000 Hz, volume 70000 (4 bytes past V3.2, else 2), height 350 mm
            byte[] work = new byte[34];
            new byte[] { 42, 0, 0x66, 0x08, 0xA0, 0x0F, 0xE0, 0x2E, 0x70, 0x11, 0x01, 0x00 }.CopyTo(work, 0);
            new byte[] { 0x70, 0x11, 0x01, 0x00 }.CopyTo(work, 18);
            new byte[] { 0x5E, 0x01 }.CopyTo(work, 32);
            Assert.True(parser.ParseEvent0x23Data(work));
            var w = parser.workParameters;
            Assert.Equal(((short)42, 21.5, (ushort)4000, (ushort)12000, 70000u, 70000u, 350),
                (w.FuelPercent, w.Temperature, w.FullFrequency, w.EmptyFrequency, w.CurrentFrequency, w.FuelVolumeLiter, w.Height));
            // Under V3.20 only two bytes are read: 70000 is 0x11170, and 0x1170 keeps its low two
            // bytes.
            w.FirmwareVersion = "V3.20";
            parser.ParseEvent0x23Data(work);
            Assert.Equal(0x1170u, w.FuelVolumeLiter);

            // SN 2301001, 1500/500 Hz, full 4000, empty 12000, 800 mm, analog, autocalib 5 (read as 0), unit 2, 9000/2000 mV,
            // filter 15, type 3, auto full 1
            byte[] config = { 0x49, 0x1C, 0x23, 0x00, 0xDC, 0x05, 0xF4, 0x01, 0xA0, 0x0F, 0xE0, 0x2E, 0x20, 0x03, 0, 3, 5, 2,
                0x28, 0x23, 0xD0, 0x07, 15, 3, 3, 0, 3, 1, 0, 0 };
            Assert.True(parser.ParseEvent0x05Data(config));
            Assert.Equal((2301001ul, (short)1500, (short)500, (ushort)4000, (ushort)12000, (short)800, (byte)0, (byte)0, (byte)2),
                (w.SerialNumber, w.MaxOutputFrequency, w.MinOutputFrequency, w.Full, w.Empty, w.MaxValueFuelHeight, w.OutputType, w.AutocalibMode, w.fuel_unit));
            Assert.Equal(((short)9000, (short)2000, (short)15, (byte)3, (byte)1), (w.MaxOutputVoltage, w.MinOutputVoltage, w.filter_time, w.SensorType, w.AutoSetFull));
        }
    }
}
