/*
 * Checks the firmware upgrade on the Bootloader tab against a simulated sensor, mostly through
 * AppRun's text commands (tap, pick, answer) and its waits for screen text. Firmware files are hex
 * text written to the temp folder, built from records that each start with their length. The last
 * test drives FilePickerService and OtaUpdater directly: the picker cuts the file into packets,
 * and on each answer or time-out the updater puts the handshake or the current record's packets on
 * a queue, which the test drains and compares.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BT.Class;
using Plugin.BLE;
using Plugin.BLE.Simulation;
using Xunit;

namespace BT.Tests
{
    public class BootloaderTests
    {
        private const string Sensor = "[{\"kind\":\"sensor\",\"name\":\"TalveRa-FS 6001\",\"mac\":\"C8:47:8C:00:60:01\",\"fuelId\":6001}]";

        // A record: its 2-byte length and that many bytes, in hex.
        private static string Record(int length) =>
            length.ToString("X4") + string.Concat(Enumerable.Range(0, length).Select(i => ((i * 37 + length) & 0xFF).ToString("X2")));

        /// <summary>
        /// Writes to a fixed temp path and returns it, so a later call with the same name
        /// overwrites the file; the prefix shows up in the displayed name, as in
        /// Name:bt-bootloader-fw.ENC.
        /// </summary>
        private static string File(string name, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "bt-bootloader-" + name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Returns a connected app on the Bootloader tab, which the caller disposes; Connect waits
        /// for "Version: V1", which the upgrade tests later expect to become V1.1.
        /// </summary>
        private static AppRun OpenBootloader()
        {
            var app = new AppRun(Sensor);
            app.Connect("ID:6001", "Version: V1");
            app.Do("tab Bootloader");
            return app;
        }

        private static void Select(AppRun app, string path)
        {
            app.Do("tap Select");
            app.Do("pick " + path);
        }

        /// <summary>
        /// Uploads a two-record file and dismisses the completion alert, leaving the sensor still
        /// in its bootloader.
        /// </summary>
        private static void Upgrade(AppRun app)
        {
            Select(app, File("two.ENC", Record(40) + Record(100)));
            app.Do("tap Upload");
            app.WaitFor("Firmware upgrade:100.00%", "The OTA firmware upgrade is complete");
            app.Do("answer OK");
        }

        [Fact]
        public void SelectTakesAnEncFileAndRefusesOthers()
        {
            using var app = OpenBootloader();
            Select(app, File("notes.txt", "hello"));
            app.WaitFor("Invalid File");
            Assert.Contains("[ Upload ] (disabled)", app.Do("answer OK"));

            app.Do("tap Select");
            // With no path, pick selects nothing, and that is refused like a wrong file.
            app.Do("pick");
            app.WaitFor("Invalid File");
            Assert.Contains("[ Upload ] (disabled)", app.Do("answer OK"));

            // Record(40) is 84 hex characters (the length 0028 plus 80) and Record(100) is 204, so
            // the size shown is 288, one byte per character.
            string text = Record(40) + Record(100);
            Select(app, File("fw.ENC", text));
            string screen = app.WaitFor($"Name:bt-bootloader-fw.ENC Size:{text.Length} bytes");
            Assert.DoesNotContain("[ Upload ] (disabled)", screen);
        }

        [Fact]
        public async Task UploadSendsEachRecordAndSendsAgainOneNotAnsweredInTime()
        {
            using var app = OpenBootloader();
            var sensor = app.Device<SimulatedSensor>();
            // At 88 data bytes per packet, the 200-byte record (202 with its length) takes three
            // packets and the others take one each.
            Select(app, File("three.ENC", Record(40) + Record(200) + Record(100)));

            // The sensor still holds the first packet of a record from an earlier, broken-off upload: the first send
            // of the file's first record (one packet) runs on from it, fails the record's length and gets no answer.
            var fff1 = (await (await sensor.GetServicesAsync())[0].GetCharacteristicsAsync()).First(c => c.CanWrite);
            // fff1 is the first writable characteristic of the first service; the 50 bytes of 0xA7
            // match the handshake the last test hands the updater.
            await fff1.WriteAsync(Enumerable.Repeat((byte)0xA7, 50).ToArray());
            var stale = new byte[] { 0x03, 0x01, 0x00 };
            // Built like a picker packet: 0xDD, the length byte 0x03 (packet length minus 2), the
            // countdown 0x01 that leaves one packet to come, one data byte, and a CRC-8 over those
            // three bytes.
            await fff1.WriteAsync([0xDD, .. stale, new CRC8Calc().Checksum(stale)]);

            var clock = Stopwatch.StartNew();
            app.Do("tap Upload");
            app.WaitFor("Bootloader Enabled");
            app.WaitFor("Firmware upgrade:100.00%", "(InProgress) Completed", "The OTA firmware upgrade is complete");
            // At least 10 seconds pass while the unanswered first send waits out its time-out
            // before it is sent again.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(10));
            Assert.Equal(3, sensor.FirmwareRecords);
        }

        [Fact]
        public void ExitLeavesTheBootloaderWithTheNewVersion()
        {
            using var app = OpenBootloader();
            Upgrade(app);
            // The sensor is still in its bootloader after the upgrade; only Exit takes it out.
            Assert.True(app.Device<SimulatedSensor>().Bootloader);
            app.Do("tap Exit");
            app.Do("tab General");
            app.WaitFor("Version: V1.1");
            Assert.False(app.Device<SimulatedSensor>().Bootloader);
        }

        [Fact]
        public async Task RestartReconnectsAndTheGeneralTabShowsTheNewVersion()
        {
            using var app = OpenBootloader();
            var sensor = app.Device<SimulatedSensor>();
            Upgrade(app);
            app.Do("tap Exit");
            // Waits up to 5 s for the sensor to leave its bootloader before the link is dropped.
            Assert.True(SpinWait.SpinUntil(() => !sensor.Bootloader, 5000));
            // the sensor starts its new firmware: the link drops
            await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(sensor);

            // Restart has to reconnect by itself for the General tab to read V1.1.
            app.Do("tap Restart");
            app.Do("tab General");
            app.WaitFor("Version: V1.1");
        }

        [Fact]
        public void SetDataCutsRecordsIntoPacketsAndTheSenderResendsOnTimeOut()
        {
            var picker = new FilePickerService();
            // a record of one packet, one of three (88 + 88 + 26 bytes), and a last one shorter than its length says
            picker.SetData(Record(40) + Record(200) + "0010AABB");
            Assert.Equal(3, picker.Total);
            // Each read of GetNextData hands out the next record's packets, and after three
            // IsNextData is false; Total counts records, not packets.
            var records = new[] { picker.GetNextData, picker.GetNextData, picker.GetNextData };
            Assert.False(picker.IsNextData);
            Assert.Equal(new[] { 1, 3, 1 }, records.Select(r => r.Count));
            // Each packet's second byte is its data length plus 2, so 88, 88 and 26 data bytes
            // give 90, 90 and 28; the third byte counts down the packets still to come.
            Assert.Equal(new[] { 90, 90, 28 }, records[1].Select(p => (int)p[1]));
            Assert.Equal(new[] { 2, 1, 0 }, records[1].Select(p => (int)p[2]));
            Assert.All(records.SelectMany(r => r), p =>
            {
                Assert.Equal(0xDD, p[0]);
                // A packet is 0xDD, the length byte, the countdown, the data and a CRC-8 over the
                // length, countdown and data.
                Assert.Equal(p[1] + 2, p.Length);
                Assert.Equal(new CRC8Calc().Checksum(p[1..^1]), p[^1]);
            });
            // The data bytes put back together give the record as it stood in the file, its length
            // prefix included.
            Assert.Equal(Record(200), Convert.ToHexString(records[1].SelectMany(p => p[3..^1]).ToArray()));
            // The short record is sent as it is, four bytes, though its length says 16.
            Assert.Equal(new byte[] { 0x00, 0x10, 0xAA, 0xBB }, records[2][0][3..^1]);

            var handshake = Enumerable.Repeat((byte)0xA7, 50).ToArray();
            var updater = new OtaUpdater { filePicker = picker };
            var queue = new ThreadSafeQueueCache<byte[]>(500);
            var answer = new byte[] { 0x77 };
            // Drains only what is queued now, so each check sees just what the calls since the
            // last check added.
            Func<byte[][]> sent = () => Enumerable.Range(0, queue.Count).Select(_ => queue.Dequeue()).ToArray();
            // Zero seconds plus a 20 ms pause makes the current wait count as timed out on the
            // next Send.
            Action timeOut = () =>
            {
                picker.TimeOutSeconds = 0;
                Thread.Sleep(20);
            };
            picker.CurrentIndex = 0;
            picker.TimeOutSeconds = 10;
            // Before handshakeData is set, neither an answer nor a Send queues anything.
            updater.Receive(answer, queue, null);
            updater.Send(queue, null);
            Assert.Empty(sent());

            updater.handshakeData = handshake;
            updater.Send(queue, null);
            // The second Send falls inside the 10 s time-out and adds nothing, so the handshake is
            // queued once; after a time-out it is queued again.
            updater.Send(queue, null);
            Assert.Equal(new[] { handshake }, sent());
            timeOut();
            updater.Send(queue, null);
            Assert.Equal(new[] { handshake }, sent());

            picker.TimeOutSeconds = 10;
            // An answer other than 0x77 queues nothing; 0x77 then starts the first record.
            updater.Receive(new byte[] { 0x0C }, queue, null);
            Assert.Empty(sent());
            updater.Receive(answer, queue, null);
            Assert.Equal(records[0].ToArray(), sent());
            timeOut();
            updater.Send(queue, null);
            // After a time-out the whole first record is queued again, and ResendTimes reads 2.
            Assert.Equal(records[0].ToArray(), sent());
            Assert.Equal(2, picker.ResendTimes);

            picker.TimeOutSeconds = 10;
            // With the time-out back at 10 s this Send queues nothing; the answer then moves on to
            // the second record.
            updater.Send(queue, null);
            updater.Receive(answer, queue, null);
            Assert.Equal(records[1].ToArray(), sent());
            updater.Receive(answer, queue, null);
            updater.Receive(answer, queue, null);
            // The answer to the second record queues the third, and the answer to the third queues
            // nothing.
            Assert.Equal(records[2].ToArray(), sent());
            timeOut();
            updater.Send(queue, null);
            updater.Receive(answer, queue, null);
            // Once the last record is answered, neither a time-out nor a further answer queues
            // anything, and ResendTimes stays 2.
            Assert.Empty(sent());
            Assert.Equal(2, picker.ResendTimes);
        }
    }
}
