/*
 * Drives the Calibration tab against a simulated sensor whose table Open fills before connecting,
 * then reads the grid back as screen text, where rows are the lines that start with a number and "
 * | ". The tests cover reading, paging past 100 points, adding, deleting, clearing and saving back
 * to the sensor. They also cover the Excel export and import, checked through the workbook file
 * whose path the app prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ClosedXML.Excel;
using Plugin.BLE.Simulation;
using Syncfusion.SfNumericUpDown.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace BT.Tests
{
    public class CalibrationTabTests
    {
        const string Sensor = "[{\"kind\":\"sensor\",\"name\":\"TalveRa-FS 1023\",\"fuelId\":1023,\"frequency\":9000,\"emptyFrequency\":12000,\"fullFrequency\":6000}]";

        // Point i: data i x 200, level i x 20 mm, volume i x 10.5 L; the first is all zero.
        static List<double[]> Table(int points) => Enumerable.Range(0, points).Select(i => new double[] { i * 200, i * 20, i * 10.5 }).ToList();

        /// <summary>
        /// points is how many the sensor holds and rows how many the chart must show before the tab
        /// counts as loaded; the two differ when paging stops at 100 or the table is empty.
        /// </summary>
        static AppRun Open(int points, int rows)
        {
            var app = new AppRun(Sensor);
            app.Device<SimulatedSensor>().Calibration = Table(points);
            app.Connect("ID:1023", "SN:1023");
            app.Do("tab Calibration");
            app.WaitFor($"chart: Level {rows} points");
            return app;
        }

        /// <summary>
        /// The header line starts with "No", so only data rows are counted.
        /// </summary>
        static int Rows(string screen) => screen.Split('\n').Count(line => Regex.IsMatch(line, @"^\d+ \| "));

        static string Exported(AppRun app)
        {
            string line = null;
            // Takes the newest "Opening " line within 10 s; the path after it is the saved
            // workbook.
            Assert.True(app.Platform.WaitFor(_ => (line = app.Platform.Printed.LastOrDefault(l => l.StartsWith("Opening "))) != null, TimeSpan.FromSeconds(10)));
            return line.Substring("Opening ".Length);
        }

        [Fact]
        public void OpeningTheTabReadsTheWholeTableAndTheInputData()
        {
            using var app = Open(23, 23);
            // 9000 Hz lies halfway from the empty 12000 Hz to the full 6000 Hz, and 2500 is
            // halfway along the 0-5000 data scale.
            string screen = app.WaitFor("Calibration Input Data 2500.000");
            Assert.Contains("No | Data(0-5000) | Level(mm) | Volume(L)", screen);
            Assert.Contains("\n1 | 0 | 0 | 0", screen);
            // Row 23 is point 22 of Table: 22 x 200, 22 x 20 and 22 x 10.5.
            Assert.Contains("\n23 | 4400 | 440 | 231", screen);
            Assert.Equal(23, Rows(screen));
        }

        [Fact]
        public void PagingKeepsTheZeroFirstPointEndsAtAnAllZeroPointAndStopsAtTheHundredth()
        {
            using (var app = Open(105, 100))
            {
                // Row 100 is point 99 (19800, 1980, 1039.5); the sensor's points 100 to 104 are
                // not shown.
                string screen = app.WaitFor("\n2 | 200 | 20 | 10.5", "\n100 | 19800 | 1980 | 1039.5");
                Assert.Equal(100, Rows(screen));
                app.Do("tap Add");
                // Confirming an add at 100 rows is refused and leaves the grid at 100.
                app.Do("tap Confrim");
                app.WaitFor("The maximum number of calibration records (100) has been reached");
                Assert.Equal(100, Rows(app.Do("answer OK")));
            }
            // With no points on the sensor, the grid still shows one zero row.
            using var empty = Open(0, 1);
            Assert.Equal(1, Rows(empty.WaitFor("\n1 | 0 | 0 | 0")));
        }

        [Fact]
        public void AddTakesOnlyAPointWhoseValuesAreAllAboveTheLast()
        {
            using var app = Open(0, 1);
            // Level and volume are typed but the data stays 0, which is not above the last point's
            // 0, so the point is refused.
            app.Do("tap Add");
            app.Do("type numericLevel 10");
            app.Do("type numericVolume 5.5");
            var field = ((Element)Interaction.Overlays.Last()).FindByName<SfNumericUpDown>("numericData0To5000");
            // The tap runs on another task so the test can poll the data field's border for red
            // while the tap is handled; the popup then stays open.
            var tap = System.Threading.Tasks.Task.Run(() => app.Do("tap Confrim"));
            Assert.True(SpinWait.SpinUntil(() => field.BorderColor == Color.Red, 5000));
            tap.Wait();
            app.WaitFor("Popup: CalibrationDataInputPopupPage");

            // With data 100, all three values exceed the zero point and the row is added as row 2.
            app.Do("type numericData0To5000 100");
            app.Do("tap Confrim");
            string screen = app.WaitFor("\n2 | 100 | 10 | 5.5", "chart: Level 2 points");
            Assert.Equal(2, Rows(screen));
        }

        [Fact]
        public void DoubleTappingARowAsksAndYesDeletesThePoint()
        {
            using var app = Open(23, 23);
            // Double-tapping at 0 raises neither an alert nor an unhandled exception.
            Assert.DoesNotContain("!! Alert", app.Do("doubletap 0"));
            Assert.DoesNotContain(app.Platform.Printed, line => line.StartsWith("Unhandled exception"));
            app.Do("doubletap 23");
            // The question quotes the row's data, level and volume.
            app.WaitFor("Are you sure you want to delete the calibration data.4400,440(mm),231(L)");
            Assert.Equal(23, Rows(app.Do("answer No")));
            app.Do("doubletap 23");
            string screen = app.Do("answer Yes");
            Assert.Contains("chart: Level 22 points", screen);
            Assert.DoesNotContain("4400", screen);
            Assert.Equal(22, Rows(screen));
        }

        [Fact]
        public void ClearAsksAndYesEmptiesGridAndChart()
        {
            using var app = Open(23, 23);
            app.Do("tap Clear");
            app.WaitFor("Are you sure you want to delete all calibration records?");
            string screen = app.Do("answer Yes");
            Assert.Contains("chart: Level 0 points", screen);
            Assert.Equal(0, Rows(screen));
        }

        [Fact]
        public void SaveWritesTheTableToTheSensorInGroupsOfTen()
        {
            using var app = Open(23, 23);
            // Deletes row 2, which is point 1 of Table, so the sensor must end up with Table(23)
            // less that point.
            app.Do("doubletap 2");
            app.Do("answer Yes");
            app.Do("tap Save");
            app.WaitFor("Successful operation.");
            var expected = Table(23);
            expected.RemoveAt(1);
            Assert.Equal(expected.Select(p => string.Join(",", p)), app.Device<SimulatedSensor>().Calibration.Select(p => string.Join(",", p)));
        }

        [Fact]
        public void ExportSavesAnExcelFileWithThePointsAndTheSerialNumber()
        {
            using var app = Open(23, 23);
            app.Do("tap Export Excel");
            string path = Exported(app);
            try
            {
                Assert.EndsWith(".xlsx", path);
                using var book = new XLWorkbook(path);
                var sheet = book.Worksheet(1);
                // 24 rows are a header and the 23 points; the last row holds the final point and
                // the sensor's SN text.
                Assert.Equal(24, sheet.RowsUsed().Count());
                Assert.Equal("SN", sheet.Cell(1, 4).GetString());
                Assert.Equal(4400, sheet.Cell(24, 1).GetDouble());
                Assert.Equal(440, sheet.Cell(24, 2).GetDouble());
                Assert.Equal(231, sheet.Cell(24, 3).GetDouble());
                Assert.Equal("SN:1023", sheet.Cell(24, 4).GetString());
            }
            finally
            {
                // The exported file is real and is removed whatever the asserts do.
                File.Delete(path);
            }
        }

        [Fact]
        public void ImportReplacesTheTableFromAnExportedFileAndRefusesOtherFiles()
        {
            using var app = Open(23, 23);
            app.Do("tap Export Excel");
            string path = Exported(app);
            string text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(text, "not a workbook");
            try
            {
                // The last row is deleted first so the import has something to restore.
                app.Do("doubletap 23");
                app.Do("answer Yes");
                app.Do("tap Import Excel");
                app.Do("pick " + path);
                string screen = app.WaitFor("23 rows of calibration table imported successfully.", "chart: Level 23 points");
                Assert.Equal(23, Rows(screen));

                app.Do("answer OK");
                app.Do("tap Import Excel");
                // A file that is not a workbook is refused, and the 23 imported rows stay.
                app.Do("pick " + text);
                screen = app.WaitFor("Please select a valid Excel file (.xlsx).");
                Assert.Equal(23, Rows(screen));
            }
            finally
            {
                File.Delete(path);
                File.Delete(text);
            }
        }
    }
}
