/*
 * Checks the debug build's extras: the debug panel on the device list, the Excel exports of the
 * listed devices and of their raw advertisements, and the Log tab's live logging. Devices are JSON
 * objects joined into the array AppRun takes. Exports are checked by reading back the workbook
 * whose path the app prints after "Opening ".
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Xunit;

namespace BT.Tests
{
    public class DebugModeTests
    {
        /// <summary>
        /// A bare object rather than an array, so tests can join several devices into one list.
        /// </summary>
        const string Sensor = @"{ ""kind"": ""sensor"", ""name"": ""TalveRa-FS 1001"", ""mac"": ""C8:47:8C:00:10:01"", ""fuelId"": 1001,
            ""voltage"": 7.25, ""temperature"": 23.5, ""frequency"": 9000, ""outputMode"": 2, ""volume"": 120.5 }";

        const string Dominator = @"{ ""kind"": ""sensor"", ""name"": ""Dominator 2004"", ""mac"": ""D4:36:39:00:20:04"",
            ""manufacturerData"": ""FFFF 0000000C05 01 0007D4 0000002A 01 2328 0001 0000 09C4 41 64"" }";

        /// <summary>
        /// Counts literal matches; Regex.Escape keeps characters such as ( or . from acting as
        /// patterns.
        /// </summary>
        static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

        /// <summary>Waits for the app to open the workbook (saved through ISave), and returns its rows, each cell as text.</summary>
        static string[][] Opened(AppRun app, string fileName)
        {
            Assert.True(app.Platform.WaitFor(_ => app.Platform.Printed.Any(l => l.StartsWith("Opening ") && l.Contains(fileName)), TimeSpan.FromSeconds(25)));
            string line = app.Platform.Printed.Last(l => l.StartsWith("Opening ") && l.Contains(fileName));
            using var workbook = new XLWorkbook(line.Substring("Opening ".Length));
            var sheet = workbook.Worksheet(1);
            // Every row is read to the last used column, so an empty cell still comes back as an
            // empty string, like the sensor's blank Manufacturer cell.
            int columns = sheet.LastColumnUsed().ColumnNumber();
            return sheet.RowsUsed().Select(r => Enumerable.Range(1, columns).Select(c => r.Cell(c).Value.ToString()).ToArray()).ToArray();
        }

        [Fact]
        public void DebugShowsThePanelClearEmptiesItTheSwitchTurnsAutoscroll()
        {
            using var app = new AppRun($"[{Sensor}]", debug: true);
            app.WaitFor("ID:1001", "[ Debug ]", "[ Export All Excel ]");
            Assert.Contains("AutoScrollSwitch: on", app.Do("tap Debug"));
            // Waits up to 25 s for at least four debug lines naming the sensor.
            Assert.True(app.Platform.WaitFor(s => Count(s, "BLE NAME: TalveRa-FS 1001") >= 4, TimeSpan.FromSeconds(25)));
            // At most two lines remain after Clear, since new lines can still arrive once the
            // panel is cleared.
            Assert.True(Count(app.Do("tap Clear DEBUG"), "BLE NAME") <= 2);
            Assert.Contains("AutoScrollSwitch: off", app.Do("toggle AutoScrollSwitch"));
            Assert.Contains("AutoScrollSwitch: on", app.Do("toggle AutoScrollSwitch"));
            string hidden = app.Do("tap Debug");
            Assert.DoesNotContain("Clear DEBUG", hidden);
            Assert.DoesNotContain("BLE NAME", hidden);
        }

        [Fact]
        public void ExportAllExcelSavesOneRowPerListedDevice()
        {
            using var app = new AppRun($"[{Sensor}, {Dominator}]", debug: true);
            app.WaitFor("ID:1001", "SN:2004");
            app.Do("tap Export All Excel");
            var rows = Opened(app, "BLE_DATA_");
            Assert.Equal(new[] { "Time", "Frequency", "Temperature", "Voltage", "Manufacturer", "ID" }, rows[0]);
            // A header row and one row per listed device.
            Assert.Equal(3, rows.Length);
            var sensor = rows.Single(r => r[5] == "1001");
            Assert.Equal(new[] { "9000", "23.50 ℃", "7.25V", "" }, sensor.Skip(1).Take(4));
            Assert.True(DateTime.TryParse(sensor[0], out _));
            // The second device's values come from its manufacturer data, not from JSON fields.
            Assert.Equal(new[] { "9000", "25.00 ℃", "100 %", "1" }, rows.Single(r => r[5] == "2004").Skip(1).Take(4));
        }

        [Fact]
        public void RawAdvertisementExportHoldsItsColumnsInEveryOutputMode()
        {
            // Copies the sensor with a new id, mac and output mode (1 and 0), the first copy also
            // with 7.1 V, so the same columns are checked in every mode.
            string level = Sensor.Replace("1001", "1002").Replace(":01\"", ":02\"").Replace("\"outputMode\": 2", "\"outputMode\": 1").Replace("7.25", "7.1");
            string scale = Sensor.Replace("1001", "1003").Replace(":01\"", ":03\"").Replace("\"outputMode\": 2", "\"outputMode\": 0");
            using var app = new AppRun($"[{Sensor}, {level}, {scale}, {Dominator}]", debug: true);
            app.WaitFor("ID:1001", "ID:1002", "ID:1003", "SN:2004");
            app.Do("tap Debug");
            app.Do("tap Export");
            var rows = Opened(app, "DataLogging.xlsx");
            Assert.Equal(new[] { "Time", "Temperature", "Frequency", "Voltage", "Raw HEX", "ID" }, rows[0]);
            foreach (var (id, temperature, voltage, hex) in new[] { ("1001", "23.5", "7.25", "43FF0003E9"), ("1002", "23.5", "7.1", "43FF0003EA"),
                ("1003", "23.5", "7.25", "43FF0003EB"), ("2004", "25", "100", "FFFF0000000C05010007D4") })
            {
                var row = rows.First(r => r[5] == id);
                // Temperature, frequency and voltage sit in columns 2 to 4, ahead of the raw hex.
                Assert.Equal(new[] { temperature, "9000", voltage }, row.Skip(1).Take(3));
                Assert.StartsWith(hex, row[4]);
            }
        }

        [Fact]
        public void LogTabLogsLiveDataUntilSwitchedOffClearsAndExports()
        {
            using var app = new AppRun($"[{Sensor}]", debug: true);
            app.Connect("ID:1001", "Frequency: 9000 Hz");
            app.Do("tab Log");
            string row = "| 9000.000 | 23.5 | 120.5";
            // Two logged rows and a two-point chart show that logging is running.
            Assert.True(app.Platform.WaitFor(s => Count(s, row) >= 2 && s.Contains("chart: Frequency 2 points"), TimeSpan.FromSeconds(25)));

            int logged = Count(app.Do("toggle IsLogging"), row);
            // Once logging is switched off, no further row appears within 5 s.
            Assert.False(app.Platform.WaitFor(s => Count(s, row) > logged, TimeSpan.FromSeconds(5)));
            string cleared = app.Do("tap Clear Logging");
            Assert.Equal(0, Count(cleared, row));
            Assert.Contains("chart: Frequency 0 points", cleared);

            app.Do("toggle IsLogging");
            // With logging back on, a new row is awaited so the export is not empty.
            app.WaitFor(row);
            app.Do("tap Export Excel");
            var rows = Opened(app, "DataLogging.xlsx");
            Assert.Equal(new[] { "Date Time", "Frequency(Hz)", "Temp.(℃)", "L" }, rows[0]);
            // The first data row is dated today and carries the same three values as the screen
            // row.
            Assert.Equal(DateTime.Today, DateTime.Parse(rows[1][0]).Date);
            Assert.Equal(new[] { "9000.000", "23.5", "120.5" }, rows[1].Skip(1));
        }
    }
}
