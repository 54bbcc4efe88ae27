/*
 * Checks the device list screen: which scanned devices get a row, the live values in the rows, the
 * two sort buttons, pull-to-refresh, opening a row and the connection timeout. Every test starts
 * AppRun with a JSON device list, or with a file path whose content the simulated radio follows.
 * It then changes simulated devices while the app runs and waits for the screen text to follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Plugin.BLE.Simulation;
using Xunit;

namespace BT.Tests
{
    public class MainScreenTests
    {
        /// <summary>
        /// Manufacturer data given to the second sensor while the app runs; afterwards its row is
        /// expected to show SN:2004 and 100 %.
        /// </summary>
        const string Dominator = "FFFF 0000000C05 01 0007D4 0000002A 01 2328 0001 0000 09C4 41 64";

        /// <summary>
        /// Polls the platform screen for up to 5 s until the text is gone; the lambda stores each
        /// screen it sees, so both the failure message and the return value hold the last one.
        /// </summary>
        static string NotShowing(AppRun app, string text)
        {
            string screen = null;
            Assert.True(app.Platform.WaitFor(s => !(screen = s).Contains(text), TimeSpan.FromSeconds(5)), $"\"{text}\" stays:\n{screen}");
            return screen;
        }

        // the fuel ids of the sensor rows, top to bottom
        static string Order(string screen) => string.Join(",", Regex.Matches(screen, @"ID:(\d+) HEX").Select(m => m.Groups[1].Value));

        [Fact]
        public void ScanListsSensorsDominatorAndTalveRaConfiguratorWithLiveValues()
        {
            // At first both sensors carry manufacturer data starting 4C00 0215 and the
            // configurator is named Bridge 01; the checks below expect none of them to be listed
            // while scanning.
            using var app = new AppRun(@"[
                { kind: 'sensor', fuelId: 1001, voltage: 7.25, temperature: 23.5, frequency: 9000, manufacturerData: '4C00 0215 01' },
                { kind: 'sensor', name: 'Dominator', manufacturerData: '4C00 0215 02' },
                { kind: 'configurator', name: 'Bridge 01' } ]");
            string screen = app.Do("wait 1.5");
            Assert.Contains("Scanning", screen);
            Assert.DoesNotContain("Bridge 01", screen);
            Assert.DoesNotContain("ID:", screen);

            // Clearing the first sensor's manufacturer data lets it be listed with its live
            // values, and the count in the title becomes 1.
            app.Device<SimulatedSensor>(0).ManufacturerData = null;
            app.WaitFor("Bluetooth Devices 1", "ID:1001 HEX:00 03 E9", "23.50 ℃", "7.25V", "9000 Hz", "Fuel: 2500");
            // With a single row, no sort buttons appear once scanning has ended.
            Assert.DoesNotContain("SortDevicesBy", NotShowing(app, "Scanning"));

            // Giving the second sensor the Dominator data and renaming the configurator to a
            // TalveRa name brings the count to 3 and shows both sort buttons.
            app.Device<SimulatedSensor>(1).ManufacturerData = Dominator;
            app.Device<SimulatedConfigurator>(0).Name = "TalveRa-CFG 01";
            app.WaitFor("Bluetooth Devices 3", "SN:2004 HEX:00 07 D4", "100 %", "TalveRa-CFG 01", "[ SortDevicesByFrequency ]", "[ SortDevicesBySerialNumber ]");

            // Row values follow the device while it stays listed: 6000 Hz shows Fuel: 5000 where
            // 9000 Hz showed 2500.
            app.Device<SimulatedSensor>(0).Frequency = 6000;
            app.Device<SimulatedSensor>(0).Temperature = -10;
            app.WaitFor("6000 Hz", "-10.00 ℃", "Fuel: 5000");
        }

        [Fact]
        public void EachSortTapSortsAndTheNextReverses()
        {
            // the frequency sort also starts the BLE log uploads: they go to a closed port, not the service in the code
            using var app = new AppRun(@"[
                { kind: 'sensor', fuelId: 300, frequency: 8000 },
                { kind: 'sensor', fuelId: 100, frequency: 9500 },
                { kind: 'sensor', fuelId: 200, frequency: 7000 } ]", server: "http://127.0.0.1:9/");
            // The sensors are declared out of order by both ID and frequency, so each sort has a
            // visible effect.
            app.WaitFor("ID:100 ", "ID:200 ", "ID:300 ", "SortDevicesByFrequency");
            // The first frequency tap sorts ascending (7000, 8000, 9500 Hz give IDs 200, 300, 100)
            // and the second reverses it; the serial-number sort does the same, starting
            // ascending.
            Assert.Equal("200,300,100", Order(app.Do("tap SortDevicesByFrequency")));
            Assert.Equal("100,300,200", Order(app.Do("tap SortDevicesByFrequency")));
            Assert.Equal("100,200,300", Order(app.Do("tap SortDevicesBySerialNumber")));
            Assert.Equal("300,200,100", Order(app.Do("tap SortDevicesBySerialNumber")));
        }

        [Fact]
        public void PullClearsTheListAndItFillsAgain()
        {
            const string devices = "[ { kind: 'sensor', fuelId: 11 }, { kind: 'sensor', fuelId: 22 } ]";
            // The app gets a file path here, so rewriting the file changes what the simulated
            // radio reports.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, devices);
            using var app = new AppRun(file);
            app.WaitFor("ID:11 ", "ID:22 ");
            File.WriteAllText(file, "[]");
            // Waits until the radio itself is empty; otherwise the pull could refill the list with
            // the old devices.
            Assert.True(SpinWait.SpinUntil(() => SimulatedRadio.Devices.Count == 0, 5000));
            // Pulling clears the rows at once and restarts scanning; writing the devices back lets
            // them reappear.
            string screen = app.Do("pull");
            Assert.DoesNotContain("ID:", screen);
            app.WaitFor("Scanning");
            File.WriteAllText(file, devices);
            app.WaitFor("ID:11 ", "ID:22 ");
        }

        [Fact]
        public void TappingARowOpensTheSensorsOrTheConfiguratorsTabs()
        {
            const string devices = "[ { kind: 'sensor', fuelId: 1001 }, { kind: 'configurator', name: 'TalveRa-CFG 01' } ]";
            using (var app = new AppRun(devices))
            {
                // the scan is stopped at once, not waited for to its end (7 s)
                app.WaitFor("ID:1001");
                var clock = Stopwatch.StartNew();
                // Connecting to a sensor opens the General, Setting and Calibration tabs with
                // General selected, and must take under 3 s.
                app.Connect("ID:1001", "Tabs: [General] | Setting | Calibration", "SN:1001");
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), $"connecting took {clock.Elapsed}");
            }
            using (var app = new AppRun(devices))
            {
                // A configurator with a TalveRa name opens the Calibrate and Setting tabs instead.
                app.Connect("TalveRa-CFG 01", "Tabs: [Calibrate] | Setting");
            }
            using (var app = new AppRun(devices))
            {
                // a row that is no longer a TalveRa configurator opens nothing, and the list stays tappable
                app.WaitFor("ID:1001", "TalveRa-CFG 01");
                app.Device<SimulatedConfigurator>(0).Name = "Bridge 01";
                app.WaitFor("Bridge 01");
                Assert.DoesNotContain("Tabs:", app.Do("tap Bridge 01"));
                app.Connect("ID:1001", "Tabs: [General] | Setting | Calibration");
            }
        }

        [Fact]
        public void ADeviceThatNeverConnectsGivesTheConnectionTimeoutAndTheListStays()
        {
            using var app = new AppRun("[ { kind: 'sensor', fuelId: 77, connectable: false }, { kind: 'sensor', fuelId: 88 } ]");
            app.WaitFor("ID:77 ", "ID:88 ");
            // The tap shows Connecting... at once; the sensor never accepts, so the Connection
            // Timeout alert appears while the other row stays listed.
            Assert.Contains("Connecting...", app.Do("tap ID:77 "));
            string screen = app.WaitFor("Connection Timeout");
            Assert.Contains("ID:88 ", screen);
            app.Do("answer OK");
            app.WaitFor("Bluetooth Devices", "ID:77 ", "ID:88 ");
        }
    }
}
