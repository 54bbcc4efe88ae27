/*
 * Checks that BLEDevice.SetData turns raw manufacturer-data bytes into the texts and values the
 * app shows, including the Null type and empty texts left by records too short to read.
 */
using System;
using System.Linq;
using BT.Class;
using Plugin.BLE.Simulation;
using Xunit;

namespace BT.Tests
{
    public class BLEDeviceTests
    {
        /// <summary>
        /// The spaces only group the fields for reading; Convert.FromHexString needs an even count
        /// of digits and throws otherwise.
        /// </summary>
        static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        /// <summary>
        /// Gives the float's four bytes in BitConverter's order, so it can be spliced into a hex
        /// record.
        /// </summary>
        static string FloatLE(float value) => Convert.ToHexString(BitConverter.GetBytes(value));

        static BLEDevice Decoded(string hex)
        {
            var device = new BLEDevice(new SimulatedSensor());
            device.SetData(Hex(hex));
            return device;
        }

        public BLEDeviceTests()
        {
            // BLEDevice takes its colours from the app's resources
            new App();
        }

        [Fact]
        public void SetDataDecodesSensorDominatorAndConfiguratorRecords()
        {
            // 43 FF: id 0003E9, output mode 2 + 7.25 V, -10 °C (FFB0 x 0.125), frequency and value (floats LE)
            var sensor = Decoded("43FF 0003E9 22D5 FFB0" + FloatLE(9000) + FloatLE(120));
            Assert.Equal(BluetoothTypeEnum.BluetoothSensor, sensor.BluetoothType);
            // The id bytes 0003E9 read as 1001, and FFB0 as a signed 16-bit value is -80; -80 ×
            // 0.125 gives -10.00 ℃.
            Assert.Equal((1001, "ID:1001 HEX:00 03 E9", "7.25V", "-10.00 ℃", "9000", "120 L"),
                (sensor.FuelId, sensor.Title, sensor.Voltage, sensor.Temp, sensor.Frequency, sensor.Fuel));
            Assert.StartsWith("UUID:", sensor.UUID_MAC);

            // FF FF: header (version 1.2, interval 5), type, id 0007D4, counter 42, flags (version), 9000 Hz, maker 1,
            // battery version, value 2500, 25 °C (+40), battery 100 %
            var dominator = Decoded("FFFF 0000000C05 01 0007D4 0000002A 01 2328 0001 0000 09C4 41 64");
            Assert.Equal(BluetoothTypeEnum.BluetoothSensor, dominator.BluetoothType);
            // For this record Voltage holds the battery percent (0x64 is 100), and Title starts
            // with "SN:", not "ID:".
            Assert.Equal((2004, "SN:2004 HEX:00 07 D4", "100 %", "25.00 ℃", "9000", 2500.0, "1.2", 42L),
                (dominator.FuelId, dominator.Title, dominator.Voltage, dominator.Temp, dominator.Frequency, dominator.Volume, dominator.Version, dominator.MessageCount));

            var configurator = Decoded("5844 A4C138003001");
            Assert.Equal(BluetoothTypeEnum.BluetoothConfigurator, configurator.BluetoothType);
            Assert.Equal("A4-C1-38-00-30-01", configurator.Mac);

            // other data makes even a known sensor a device the list leaves out
            sensor.SetData(Hex("4C00 0215 0102"));
            // Each SetData call decodes afresh, so a device that was a sensor loses its type.
            Assert.Equal(BluetoothTypeEnum.Null, sensor.BluetoothType);
        }

        [Fact]
        public void SetDataDecodesNothingFromShortRecords()
        {
            // Each of the first three is a full record from the first test without its last byte;
            // the last two are a bare header and no data.
            foreach (string hex in new[] { "43FF 0003E9 22D5 FFB0" + FloatLE(9000) + "0000F0", "FFFF 0000000C05 01 0007D4 0000002A 01 2328 0001 0000 09C4 41",
                "5844 A4C1380030", "43FF", "" })
            {
                var device = Decoded(hex);
                Assert.Equal(BluetoothTypeEnum.Null, device.BluetoothType);
                Assert.Empty(device.Title);
                Assert.Empty(device.Mac);
            }
            // The header alone leaves Time unset too.
            Assert.Null(Decoded("43FF").Time);
        }
    }
}
