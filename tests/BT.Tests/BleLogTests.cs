/*
 * Runs the app against a local BleLogServer to check which sensor readings are judged, uploaded
 * and marked on screen. Sensor and Dominator write devices-file entries, StartServer listens on a
 * free loopback port, and UrlOf gives the address the app posts to. A list row is read as two
 * background colours: the leading one shows the check result, a later one whether the record was
 * stored. Tests change device values and then inspect server.Records.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BleLogService;
using Plugin.BLE.Simulation;
using Xunit;

namespace BT.Tests
{
    public class BleLogTests
    {
        /// <summary>
        /// The MAC's last two bytes are the id's decimal digits in pairs, so 1001 gives
        /// C8:47:8C:00:10:01. The voltage uses the invariant culture to keep a dot in the JSON.
        /// </summary>
        static string Sensor(int id, double voltage = 7.25) =>
            $@"{{ ""kind"": ""sensor"", ""name"": ""TalveRa-FS {id}"", ""mac"": ""C8:47:8C:00:{id / 100 % 100:00}:{id % 100:00}"", ""fuelId"": {id},
                ""voltage"": {voltage.ToString(System.Globalization.CultureInfo.InvariantCulture)}, ""frequency"": 9000, ""pcbFrequency"": 14500 }}";

        /// <summary>
        /// The id goes in as six hex digits and the battery as the record's last byte.
        /// </summary>
        static string Dominator(int id, int battery) =>
            $@"{{ ""kind"": ""sensor"", ""name"": ""Dominator {id}"", ""manufacturerData"": ""FFFF 0000000C05 01 {id:X6} 0000002A 01 2328 0001 0000 09C4 41 {battery:X2}"" }}";

        static int FreePort()
        {
            // With port 0 the system picks an unused port. The listener stops at once so that the
            // number can be used again, either by the server or as an address with nothing behind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static BleLogServer StartServer(int capacity = 0)
        {
            var server = new BleLogServer(FreePort()) { Capacity = capacity };
            server.Start();
            return server;
        }

        static string UrlOf(BleLogServer server) => server.Url + "TalveRa_WebService.svc/BLELog";

        /// <summary>
        /// An empty string keeps Coloured from failing on a row not yet shown; it just reports
        /// false.
        /// </summary>
        static string Row(string screen, string id) => screen.Split('\n').FirstOrDefault(l => l.Contains(id)) ?? "";

        static bool Coloured(string row, string frame, string time) =>
            row.StartsWith($"[BackgroundColor={frame}]") && row.IndexOf($"[BackgroundColor={time}]", 1) > 0;

        static void WaitForRow(AppRun app, string id, string frame, string time)
        {
            if (!app.Platform.WaitFor(s => Coloured(Row(s, id), frame, time), TimeSpan.FromSeconds(25)))
                Assert.Fail($"{id}: waited for {frame} / {time}; the screen:\n{app.Platform.Screen}");
        }

        // The sort-by-frequency icon button: named by its handler where the text platform does so, else "icon" (the first).
        static void TapSortByFrequency(AppRun app)
        {
            app.Platform.WaitFor(s => s.Contains("[ SortDevicesByFrequency ]") || s.Contains("[ icon ]"), TimeSpan.FromSeconds(25));
            if (app.Do("tap SortDevicesByFrequency").StartsWith("Nothing to tap"))
                app.Do("tap icon");
        }

        [Fact]
        public void SortByFrequencyChecksAndStoresSensorDataUntilTappedAgain()
        {
            using var server = StartServer();
            string configurator = @"{ ""kind"": ""configurator"", ""name"": ""TalveRa-CFG 01"", ""mac"": ""A4:C1:38:00:30:01"" }";
            using var app = new AppRun($"[{Sensor(1001)}, {Sensor(1002, 6.5)}, {configurator}]", server: UrlOf(server));
            app.WaitFor("ID:1001", "ID:1002", "TalveRa-CFG 01");
            TapSortByFrequency(app);
            // 1002 at 6.5 V fails the check and gets a red frame, but it is still stored.
            WaitForRow(app, "ID:1001", "Green", "Green");
            WaitForRow(app, "ID:1002", "Red", "Green");
            var record = server.Records.First(r => (string)r["SerialNumber"] == "SN:1001");
            Assert.Equal(("7.25V", 25.0, "9000"), ((string)record["Voltage"], (double)record["Temperature"], (string)record["Frequency"]));
            // Stored serial numbers use "SN:" even for rows titled "ID:", and the configurator
            // sends nothing.
            Assert.All(server.Records, r => Assert.StartsWith("SN:100", (string)r["SerialNumber"]));

            TapSortByFrequency(app);
            app.Device<SimulatedSensor>(0).Voltage = 6.5;
            app.WaitFor("6.50V | 9000 Hz | MAC: C8:47:8C:00:10:01");
            // After the second tap the row shows the new voltage but must stay unflagged for three
            // seconds and unsent.
            Assert.False(app.Platform.WaitFor(s => Row(s, "ID:1001").StartsWith("[BackgroundColor=Red]"), TimeSpan.FromSeconds(3)));
            Assert.DoesNotContain(server.Records, r => (string)r["SerialNumber"] == "SN:1001" && (string)r["Voltage"] == "6.50V");
        }

        [Fact]
        public void GeneralTabUploadsLiveDataAndPcbFrequency()
        {
            using var server = StartServer();
            using var app = new AppRun($"[{Sensor(1001)}]", debug: true, server: UrlOf(server));
            app.Connect("ID:1001", "PCB Frequency: 14500 Hz");
            // With a working server the tab reaches PrimaryGradient; the run against a dead port
            // below sees PrimaryColor instead.
            app.WaitFor("[BackgroundColor=PrimaryGradient]");
            Assert.True(app.Platform.WaitFor(_ => server.Records.Count >= 3, TimeSpan.FromSeconds(25)));
            Assert.Contains(server.Records, r => (string)r["PCB_Frequency"] == "14500" && (string)r["Voltage"] == "7.25V"
                && (string)r["BleMac"] == "C8:47:8C:00:10:01" && (string)r["FrequencyEmpty"] == "12000" && (string)r["Frequency"] == "9000");
        }

        [Fact]
        public void RefusingOrDownServiceLeavesNotStoredColoursAndTheAppGoesOn()
        {
            using (var server = StartServer(capacity: 1))
            using (var app = new AppRun($"[{Sensor(1001)}, {Sensor(1002)}]", server: UrlOf(server)))
            {
                app.WaitFor("ID:1001", "ID:1002");
                TapSortByFrequency(app);
                // Capacity 1 keeps just one record, and which sensor arrives first is not fixed,
                // so either order passes.
                Assert.True(app.Platform.WaitFor(s => Coloured(Row(s, "ID:1001"), "Green", "Green") && Coloured(Row(s, "ID:1002"), "Green", "Red")
                    || Coloured(Row(s, "ID:1002"), "Green", "Green") && Coloured(Row(s, "ID:1001"), "Green", "Red"), TimeSpan.FromSeconds(25)));
                Assert.Single(server.Records);
            }

            // No server listens on this fresh port, so every upload fails, yet the app must still
            // show the new frequency.
            using (var app = new AppRun($"[{Sensor(1001)}]", debug: true, server: $"http://127.0.0.1:{FreePort()}/TalveRa_WebService.svc/BLELog"))
            {
                app.Connect("ID:1001", "PCB Frequency: 14500 Hz");
                app.Device<SimulatedSensor>(0).Frequency = 9100;
                Assert.DoesNotContain("PrimaryGradient", app.WaitFor("Frequency: 9100 Hz", "[BackgroundColor=PrimaryColor]"));
            }
        }

        [Fact]
        public void CheckBleDataIsErrorFlagsVoltagePercentFrequencyAndTemperatureJumps()
        {
            using var server = StartServer();
            using var app = new AppRun($"[{Sensor(1001, 7.0)}, {Sensor(1002, 7.6)}, {Sensor(1003, 6.9)}, {Sensor(1004, 7.7)}, {Dominator(2004, 99)}, {Dominator(2005, 98)}]",
                server: UrlOf(server));
            app.WaitFor("ID:1001", "ID:1002", "ID:1003", "ID:1004", "SN:2004", "SN:2005");
            TapSortByFrequency(app);
            // These pairs mark the check's bounds: 7.0 and 7.6 V pass, 6.9 and 7.7 V fail, battery
            // 99 % passes and 98 % fails.
            foreach (var (id, frame) in new[] { ("ID:1001", "Green"), ("ID:1002", "Green"), ("ID:1003", "Red"), ("ID:1004", "Red"), ("SN:2004", "Green"), ("SN:2005", "Red") })
                WaitForRow(app, id, frame, "Green");

            // Against the last stored data: a frequency 5 Hz or more off, a temperature 3 degrees or more off.
            bool Stored(Func<Newtonsoft.Json.Linq.JObject, bool> match) => server.Records.Any(r => (string)r["SerialNumber"] == "SN:1001" && match(r));
            var sensor = app.Device<SimulatedSensor>(0);
            // 9004 is 4 Hz off the stored 9000 and is not sent; 9009 is 9 Hz off and is sent.
            sensor.Frequency = 9004;
            app.WaitFor("9004 Hz");
            sensor.Frequency = 9009;
            Assert.True(app.Platform.WaitFor(_ => Stored(r => (string)r["Frequency"] == "9009"), TimeSpan.FromSeconds(25)));
            // This is asked only after 9009 was stored, so 9004 would have been sent by then.
            Assert.False(Stored(r => (string)r["Frequency"] == "9004"));
            sensor.Temperature = 27;
            app.WaitFor("27.00 ℃");
            // Against the stored 25 °C, 27 is 2 degrees off and is held back, while 28 is 3 off
            // and is sent.
            sensor.Temperature = 28;
            Assert.True(app.Platform.WaitFor(_ => Stored(r => (double)r["Temperature"] == 28), TimeSpan.FromSeconds(25)));
            Assert.False(Stored(r => (double)r["Temperature"] == 27));
        }
    }
}
