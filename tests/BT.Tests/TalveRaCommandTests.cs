/*
 * Checks TalveRaCommandViewModels: the command frames it builds from the static
 * BluetoothTarget.Address, and its readers that turn hex-text answers into numbers, strings and
 * config records. A command is 0x31, address, event code and CRC; the serial-number and address
 * reads go to 0xFF, the others to the current address. The address is static and shared, so each
 * test sets it first, and built commands only change after RefreshCommand.
 */
#pragma warning disable CS0618 // BluetoothTarget.Address is obsolete but is what the commands are built from
using System;
using System.Linq;
using System.Text;
using BT.Class;
using BT.ViewModels;
using Xunit;

namespace BT.Tests
{
    public class TalveRaCommandTests
    {
        // An answer as the readers take it: hex text of 3E, address, event, data and CRC.
        private static string Answer(byte address, byte type, params byte[] data)
        {
            byte[] body = new byte[] { 0x3E, address, type }.Concat(data).ToArray();
            return BitConverter.ToString(body.Append(new CRC8Calc().Checksum(body)).ToArray()).Replace("-", "");
        }

        /// <summary>
        /// A command as the view model should build it: the given bytes with their CRC8Calc
        /// checksum appended.
        /// </summary>
        private static byte[] Command(params byte[] body) => body.Append(new CRC8Calc().Checksum(body)).ToArray();

        [Fact]
        public void CommandsGoToTheTargetAddressOrToAllAndFollowItsChange()
        {
            BluetoothTarget.Address = "05";
            var commands = new TalveRaCommandViewModels();
            Assert.Equal(Command(0x31, 0x05, 0x1E), commands.ReadFuelVal.bytes);
            Assert.Equal(Command(0x31, 0x05, 0x08), commands.SetEmptyFrequency.bytes);
            Assert.Equal(Command(0x31, 0xFF, 0x02), commands.ReadSerialNumber.bytes);
            Assert.Equal(Command(0x31, 0xFF, 0x04), commands.ReadAddress.bytes);

            // An address answer carrying 07 sets the static address to "07"; commands built before
            // keep the old address until RefreshCommand rebuilds them.
            commands.FormatAddress(Answer(0x07, 0x04, 0x07));
            Assert.Equal("07", BluetoothTarget.Address);
            commands.RefreshCommand();
            Assert.Equal(Command(0x31, 0x07, 0x23), commands.ReadCompletedParams.bytes);
            Assert.Equal(Command(0x31, 0xFF, 0x02), commands.ReadSerialNumber.bytes);

            // An address answer with no data sets the address to "01".
            commands.FormatAddress(Answer(0x07, 0x04));
            Assert.Equal("01", BluetoothTarget.Address);
            commands.RefreshCommand();
            Assert.Equal(Command(0x31, 0x01, 0x09), commands.SetFullFrequency.bytes);
        }

        [Fact]
        public void AnswersOfTheirLengthAreReadOthersGiveNothing()
        {
            BluetoothTarget.Address = "01";
            var commands = new TalveRaCommandViewModels();
            // Multi-byte values are read little-endian: 49 1C 23 00 is 0x00231C49 = 2301001, and
            // one byte fewer gives 0.
            Assert.Equal(2301001, commands.FormatSerialNumber(Answer(0xFF, 0x02, 0x49, 0x1C, 0x23, 0x00)));
            Assert.Equal(0, commands.FormatSerialNumber(Answer(0xFF, 0x02, 0x49, 0x1C, 0x23)));
            // E0 2E is 0x2EE0 = 12000; the firmware version needs nine ASCII characters, and a
            // shorter one gives null.
            Assert.Equal(12000, commands.FormatReadEmptyFrequency(Answer(0x01, 0x51, 0xE0, 0x2E)));
            Assert.Equal("V3.30.001", commands.FormatFirmwareVersion(Answer(0x01, 0x1C, Encoding.ASCII.GetBytes("V3.30.001"))));
            Assert.Null(commands.FormatFirmwareVersion(Answer(0x01, 0x1C, Encoding.ASCII.GetBytes("V3.30"))));

            // SN, output 1500/500 Hz, full 4000, empty 12000, height 8000 (0.1 mm), frequency output, address 03, 9000/2000 mV,
            // filter 15, firmware 3.30, AG-RS232
            byte[] config = { 0x49, 0x1C, 0x23, 0x00, 0xDC, 0x05, 0xF4, 0x01, 0xA0, 0x0F, 0xE0, 0x2E, 0x40, 0x1F, 1, 0x03, 0, 0,
                0x28, 0x23, 0xD0, 0x07, 15, 3, 3, 0, 2, 0 };
            // Height 0x1F40 = 8000 tenths of a millimetre becomes 800, and the voltages 0x2328 and
            // 0x07D0 mV become 9 and 2; a record one byte short gives a zero serial number.
            ReadCompletedConfig c = commands.FormatReadCompletedConfig(Answer(0x03, 0x05, config));
            Assert.Equal((2301001, 1500, 500, 4000, 12000, 800f, 1, "03", 9, 2, 15, "AG-RS232"),
                (c.serialNumber, c.maxFrequency, c.minFrequency, c.fullFrequency, c.emptyFrequency, c.height, c.outputType, c.address,
                c.maxVoltage, c.minVoltage, c.filterTime, c.sensorType));
            Assert.Equal(0, commands.FormatReadCompletedConfig(Answer(0x03, 0x05, config.Skip(1).ToArray())).serialNumber);

            // 42 %, 21.5 C, full 4000, empty 12000, 70000 Hz, level 350 mm, height 600 mm
            byte[] work = new byte[35];
            new byte[] { 42, 0, 0x66, 0x08, 0xA0, 0x0F, 0xE0, 0x2E, 0x70, 0x11, 0x01, 0x00 }.CopyTo(work, 0);
            new byte[] { 0x5E, 0x01 }.CopyTo(work, 16);
            new byte[] { 0x58, 0x02 }.CopyTo(work, 32);
            // Temperature 0x0866 = 2150 becomes 21.5, the frequency 70 11 01 00 is 70000, and
            // level and height are read from offsets 16 and 32; with 34 bytes instead of 35 the
            // frequency stays 0.
            ReadCompletedParams p = commands.FormatReadCompletedParams(Answer(0x01, 0x23, work));
            Assert.Equal((42, 21.5f, 4000, 12000, 70000, 350, 600f),
                (p.fuelPercent, p.temperature, p.fullFrequency, p.emptyFrequency, p.frequency, p.levelOutput, p.sensorHeight));
            Assert.Equal(0, commands.FormatReadCompletedParams(Answer(0x01, 0x23, work.Take(34).ToArray())).frequency);

            // a write is confirmed by 00
            Assert.Equal("SET OK", commands.FormatFactoryRest(Answer(0xFF, 0x18, 0x00)));
            // Any other status byte, or no data at all, gives "Setup failed.".
            Assert.Equal("Setup failed.", commands.FormatFactoryRest(Answer(0xFF, 0x18, 0x01)));
            Assert.Equal("Setup failed.", commands.FormatSetFullFrequency(Answer(0x01, 0x09)));
        }
    }
}
