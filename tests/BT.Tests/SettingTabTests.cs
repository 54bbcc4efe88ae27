/*
 * Checks the Setting tab of a connected sensor: reading its settings when the tab opens, sending
 * changes only after Yes, restart and power saving, factory reset, password change, saving the
 * settings to a file, the password check before Change SN and the Default Data button. Most tests
 * start from OpenSetting and then drive the tab by text commands, checking both the screen and the
 * simulated sensor's properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BT.Class;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Simulation;
using Xamarin.Forms;
using Xunit;

namespace BT.Tests
{
    public class SettingTabTests
    {
        /// <summary>
        /// Connects, changes the sensor's interval and protocol after the General tab's read, opens the Setting tab and
        /// waits until it shows them: the tab's own read has then been answered.
        /// </summary>
        private static AppRun OpenSetting(string fields = "")
        {
            var app = new AppRun("[{\"kind\":\"sensor\",\"fuelId\":1101" + fields + "}]");
            app.Connect("ID:1101", "Version: V");
            var sensor = app.Device<SimulatedSensor>();
            sensor.BroadcastInterval = 6;
            sensor.BroadcastProtocol = 1;
            app.Do("tab Setting");
            app.WaitFor("BroadcastInterval: [6]", "BluetoothBroadcastDataProtocol: [Dominator]");
            return app;
        }

        /// <summary>
        /// Counts how often a message is on screen; Regex.Escape keeps the dot in messages from
        /// matching any character.
        /// </summary>
        private static int Alerts(string screen, string message) => Regex.Matches(screen, Regex.Escape(message)).Count;

        [Fact]
        public void OpeningTheTabReadsTheSensorsSettings()
        {
            using var app = OpenSetting(",\"txPower\":-8,\"outputMode\":1,\"led\":false,\"restartWork\":true");
            // The tab shows the power in dBm, output mode 1 as Level(mm) with the 0-5000 option
            // unselected, and the LED and restart flags as off and on.
            string screen = app.WaitFor("BluetoothBroadcastPowers: [-8 dBm]", "(x) Level(mm)", "LedSOnOffStatus: off", "RestartIsWork: on");
            Assert.Contains("( ) 0-5000", screen);
        }

        [Fact]
        public void ModifySendsTheSixSettingsAfterYesOnly()
        {
            using var app = OpenSetting();
            var sensor = app.Device<SimulatedSensor>();
            // An edit answered with No must not reach the sensor; only the edits made before Yes
            // are sent.
            app.Do("type BroadcastInterval 9");
            app.Do("tap Modify");
            app.Do("answer No");
            app.Do("type BroadcastInterval 7");
            app.Do("select BluetoothBroadcastPowers +4 dBm");
            app.Do("select BluetoothBroadcastDataProtocol TalveRa");
            app.Do("select OutputMode Volume(L)");
            app.Do("toggle LedSOnOffStatus");
            app.Do("toggle RestartIsWork");
            app.Do("tap Modify");
            app.Do("answer Yes");
            // what "No" would have sent goes first: the interval's first change would be to 9
            Assert.True(app.Platform.WaitFor(s => sensor.BroadcastInterval != 6, TimeSpan.FromSeconds(20)));
            Assert.Equal(7, sensor.BroadcastInterval);
            // +4 dBm, TalveRa as protocol 0, Volume(L) as output mode 2, and both toggles turning
            // their flags off.
            Assert.True(app.Platform.WaitFor(s => (sensor.TxPower, sensor.BroadcastProtocol, sensor.OutputMode, sensor.Led, sensor.RestartWork)
                == (4, 0, 2, false, false), TimeSpan.FromSeconds(20)));
            // Exactly four success alerts are expected for these writes before the screen shows
            // the new values.
            Assert.True(app.Platform.WaitFor(s => Alerts(s, "Successful operation.") == 4, TimeSpan.FromSeconds(20)));
            app.WaitFor("BroadcastInterval: [7]", "[+4 dBm]", "[TalveRa]", "(x) Volume(L)", "LedSOnOffStatus: off", "RestartIsWork: off");
        }

        [Fact]
        public void RestartAndPowerSavingDropTheLinkAndReturnToTheList()
        {
            using var app = OpenSetting();
            var sensor = app.Device<SimulatedSensor>();
            // Restart answered Yes drops the link and returns to the device list with a success
            // alert.
            app.Do("tap Restart");
            app.Do("answer Yes");
            app.WaitFor("Bluetooth Devices", "ID:1101", "Successful operation.");
            app.Do("answer OK");
            app.Connect("ID:1101", "Version: V");
            app.Do("tab Setting");
            // Power Saving does the same; a single success alert on screen shows the earlier one
            // is gone and this one is not doubled.
            app.Do("tap Power Saving");
            app.Do("answer Yes");
            app.WaitFor("Bluetooth Devices", "Successful operation.");
            Assert.Equal(1, Alerts(app.Do("show"), "Successful operation."));
            Assert.True(sensor.PowerSaving);
            Assert.Equal(DeviceState.Disconnected, sensor.State);
        }

        [Fact]
        public void FactoryResetRestoresTheDefaultsShownOnTheNextRead()
        {
            using var app = OpenSetting(",\"txPower\":-8,\"outputMode\":1,\"led\":false,\"restartWork\":false");
            app.Do("tap Factory Reset");
            app.Do("answer Yes");
            app.WaitFor("Successful operation.");
            app.Do("answer OK");
            // Switching to General and back makes the Setting tab read again, so the defaults
            // shown come from the sensor after the reset.
            app.Do("tab General");
            app.Do("tab Setting");
            app.WaitFor("BroadcastInterval: [1]", "[0 dBm]", "[TalveRa]", "(x) 0-5000", "LedSOnOffStatus: on", "RestartIsWork: on");
        }

        [Fact]
        public void ChangePasswordSendsTwoEqualEightDigitEntries()
        {
            using var app = OpenSetting();
            var sensor = app.Device<SimulatedSensor>();
            // Entries are checked for length, then for being digits only, then for equality, and
            // each failure leaves the sensor's password at its default.
            app.Do("tap Change Password");
            app.Do("type newPasswordEntry 1234");
            app.Do("type confirmPasswordEntry 1234");
            Assert.Contains("Password must be at least 8 characters long.", app.Do("tap Submit"));
            app.Do("answer OK");
            app.Do("type newPasswordEntry 1111222a");
            app.Do("type confirmPasswordEntry 1111222a");
            Assert.Contains("Password must be 8 digits.", app.Do("tap Submit"));
            app.Do("answer OK");
            app.Do("type newPasswordEntry 11112222");
            app.Do("type confirmPasswordEntry 11113333");
            Assert.Contains("Passwords do not match.", app.Do("tap Submit"));
            app.Do("answer OK");
            Assert.Equal(SimulatedSensor.DefaultPassword, sensor.Password);
            app.Do("type newPasswordEntry 11112222");
            app.Do("type confirmPasswordEntry 11112222");
            app.Do("tap Submit");
            string screen = app.WaitFor("Password changed successfully.");
            Assert.DoesNotContain("Reset Password", screen);
            Assert.Equal("11112222", sensor.Password);
            // The device bound to the current tab of the topmost page must hold the new password
            // too, not only the simulated sensor.
            var device = (BLEDevice)((TabbedPage)Application.Current.MainPage.Navigation.NavigationStack.Last()).CurrentPage.BindingContext;
            Assert.Equal("11112222", device.Password);
        }

        [Fact]
        public void SaveAllConfigWritesTheSettingsAndOpensTheFile()
        {
            using var app = OpenSetting(",\"txPower\":-8,\"led\":false");
            app.Do("tap Save All Config");
            // The platform records an "Opening <path>" line; the last one names the file written
            // by this tap.
            string opened = app.Platform.Printed.Last(line => line.StartsWith("Opening "));
            string text = File.ReadAllText(opened.Substring("Opening ".Length));
            // ID 1101 is 0x044D, shown as "00 04 4D"; the interval and protocol are the ones
            // OpenSetting set after connecting.
            foreach (string line in new[] { "SN: 1101", "ID (HEX): 00 04 4D", "Broadcast interval: 6", "Transmitting power: -8 dBm",
                "Broadcast data protocol: Dominator", "LED: Off", "Empty frequency: 12000" })
            {
                Assert.Contains(line, text);
            }
        }

        [Fact]
        public void ChangeSnNeedsTheVerifiedPassword()
        {
            using var app = new AppRun("[{\"kind\":\"sensor\",\"fuelId\":1101,\"password\":\"87654321\"}]");
            // The sensor has a password that is not entered at first, so the connection stays
            // unverified.
            app.Connect("ID:1101", "Password Validation");
            string said = "";
            // the app asks again every 6 s: a popup back before the tap is closed once more, as a user would
            for (int i = 0; i < 3 && !said.Contains("[ Change SN ]"); i++)
            {
                app.Do("back");
                app.Do("tab Setting");
                said = app.Do("tap Change SN");
            }
            // Without the verified password, Change SN refuses with an alert, and the password
            // popup comes back after it.
            Assert.Contains("The verification password is incorrect.", said);
            app.Do("answer OK");
            app.WaitFor("Password Validation");
            app.Do("type passwordEntry 87654321");
            app.Do("tap Submit");
            app.WaitFor("[ Change SN ]");
            // After the right password, Change SN opens the ID dialog starting at the sensor's ID.
            Assert.Contains("newFuelId: [1101]", app.Do("tap Change SN"));
        }

        [Fact]
        public void DefaultDataRemembersTheFirstValuesAndPutsThemBack()
        {
            try
            {
                using var app = OpenSetting();
                // The first tap stores the values on screen (interval 6, Dominator as 1) as the
                // defaults in Config.
                app.Do("tap Default Data");
                Assert.Equal((6, 1), (Config.DefaultBroadcastInterval, (int)Config.DefaultBroadcastDataProtocol));
                app.Do("type BroadcastInterval 20");
                app.Do("select BluetoothBroadcastDataProtocol TalveRa");
                // A later tap puts the stored values back over the edited ones.
                string screen = app.Do("tap Default Data");
                Assert.Contains("BroadcastInterval: [6]", screen);
                Assert.Contains("BluetoothBroadcastDataProtocol: [Dominator]", screen);
            }
            finally
            {
                // Config is static, so its defaults are reset here for the tests that follow.
                Config.DefaultBroadcastInterval = 1024;
                Config.DefaultBroadcastDataProtocol = 0;
            }
        }
    }
}
