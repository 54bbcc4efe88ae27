// Stands in for the TalveRa Bluetooth configurator (devices file kind "configurator"), a Bluetooth bridge to a wired
// sensor: advertises `58 44 mac(6)`, and the wired sensor answers requests `31 addr event data crc` written to FFE2
// with `3E addr event data crc` on FFE1, from its state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE.Simulation
{
    public sealed class SimulatedConfigurator : SimulatedDevice
    {
        public SimulatedConfigurator()
            : base("configurator", 0xFFE0, 0xFFE1, CharacteristicPropertyType.Notify,
                0xFFE2, CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse)
        {
            Name = "TalveRa-CFG";
        }

        // The wired sensor behind the bridge; false: it answers nothing (the bridge stays connected).
        public bool SensorAnswers { get; set; } = true;

        public long SerialNumber { get; set; }

        public string Firmware { get; set; } = "V3.30";

        public string Pcb { get; set; } = "V1.0";

        public int Address { get; set; } = 1;

        // Probe length (mm): the level is this share of it.
        public int Height { get; set; } = 1000;

        public int OutputType { get; set; }

        public int SensorType { get; set; } = 1;

        public int MaxOutputFrequency { get; set; } = 1500;

        public int MinOutputFrequency { get; set; } = 500;

        public int MaxOutputVoltage { get; set; } = 10000;

        public int MinOutputVoltage { get; set; }

        // Units of 10 ms.
        public int FilterTime { get; set; } = 10;

        public int AutocalibMode { get; set; }

        // 0 units, 1 volume, 2 level, 3 volume percentage
        public int FuelUnit { get; set; }

        public int AutoSetFull { get; set; }

        public int MessageInterval { get; set; }

        public int PeriodicDataOutput { get; set; }

        protected override byte[] GeneratedManufacturerData() => new byte[] { 0x58, 0x44 }.Concat(MacBytes(Mac)).ToArray();

        // bytes that print as "FFE0", as the app checks them
        protected override IEnumerable<AdvertisementRecord> ExtraRecords()
        {
            yield return new AdvertisementRecord(AdvertisementRecordType.UuidsComplete16Bit, new byte[] { 0xFF, 0xE0 });
        }

        protected override void Receive(byte[] data)
        {
            if (data.Length < 4 || data[0] != 0x31 || Crc8(data, 0, data.Length - 1) != data[data.Length - 1])
            {
                return;
            }
            if (!SensorAnswers || (data[1] != 0xFF && data[1] != Address))
            {
                return;
            }
            var answer = Event(data[2], data.Skip(3).Take(data.Length - 4).ToArray());
            if (answer != null)
            {
                var packet = new List<byte> { 0x3E, (byte)Address, data[2] };
                packet.AddRange(answer);
                packet.Add(Crc8(packet, 0, packet.Count));
                Answer(packet.ToArray());
            }
        }

        private byte[] Event(byte type, byte[] request)
        {
            var ok = new byte[] { 0x00 };
            var fail = new byte[] { 0x01 };
            switch (type)
            {
                case 0x23: // ReadWorkParam
                    var level = Fraction() * Height;
                    var work = new byte[34];
                    Put(work, 0, Math.Round(Fraction() * 100), 2);
                    Put(work, 2, Math.Round(Temperature * 100), 2);
                    Put(work, 4, FullFrequency, 2);
                    Put(work, 6, EmptyFrequency, 2);
                    Put(work, 8, Frequency, 4);
                    Put(work, 12, Frequency, 4);
                    Put(work, 16, level, 2);
                    Put(work, 18, Volume ?? 0, 4);
                    Put(work, 24, MinOutputVoltage + Fraction() * (MaxOutputVoltage - MinOutputVoltage), 2);
                    Put(work, 32, level, 2);
                    return work;
                case 0x02: // ReadId
                    var id = new byte[4];
                    Put(id, 0, SerialNumber, 4);
                    return id;
                case 0x44: // ReadPcbVer
                    return Encoding.ASCII.GetBytes(Pcb ?? "");
                case 0x1C: // ReadFirmwareVer
                    return Encoding.ASCII.GetBytes(Firmware ?? "");
                case 0x50: // QueryFullValue
                    return U16(FullFrequency);
                case 0x51: // QueryEmptyValue
                    return U16(EmptyFrequency);
                case 0x05: // ReadAllConfig
                    var config = new byte[30];
                    Put(config, 0, SerialNumber, 4);
                    Put(config, 4, MaxOutputFrequency, 2);
                    Put(config, 6, MinOutputFrequency, 2);
                    Put(config, 8, FullFrequency, 2);
                    Put(config, 10, EmptyFrequency, 2);
                    Put(config, 12, Height, 2);
                    config[14] = (byte)OutputType;
                    config[15] = (byte)Address;
                    config[16] = (byte)AutocalibMode;
                    config[17] = (byte)FuelUnit;
                    Put(config, 18, MaxOutputVoltage, 2);
                    Put(config, 20, MinOutputVoltage, 2);
                    config[22] = (byte)FilterTime;
                    var version = Regex.Match(Firmware ?? "", @"(\d+)\.(\d)(\d)?");
                    if (version.Success)
                    {
                        config[23] = byte.Parse(version.Groups[1].Value);
                        config[24] = byte.Parse(version.Groups[2].Value);
                        config[25] = version.Groups[3].Success ? byte.Parse(version.Groups[3].Value) : (byte)0;
                    }
                    config[26] = (byte)SensorType;
                    config[27] = (byte)AutoSetFull;
                    config[28] = (byte)MessageInterval;
                    config[29] = (byte)PeriodicDataOutput;
                    return config;
                case 0x08: // WriteMinimum: empty := the current frequency, which must stay above full
                    if (Frequency <= FullFrequency) return fail;
                    EmptyFrequency = Frequency;
                    return ok;
                case 0x09: // WriteMaximum: full := the current frequency, which must stay below empty
                    if (EmptyFrequency <= Frequency) return fail;
                    FullFrequency = Frequency;
                    return ok;
                case 0x11: // WriteFiterationTime
                    if (request.Length < 1) return fail;
                    FilterTime = request[0];
                    return ok;
                case 0x03: // WriteNetAddr
                    if (request.Length < 1) return fail;
                    Address = request[0];
                    return ok;
                case 0x25: // WriteOutputSignal: max/min frequency, height, auto full, max/min voltage, autocalib, unit
                    if (request.Length < 16) return fail;
                    MaxOutputFrequency = BitConverter.ToInt16(request, 0);
                    MinOutputFrequency = BitConverter.ToInt16(request, 2);
                    Height = BitConverter.ToUInt16(request, 4);
                    AutoSetFull = request[6];
                    MaxOutputVoltage = BitConverter.ToInt16(request, 8);
                    MinOutputVoltage = BitConverter.ToInt16(request, 10);
                    AutocalibMode = request[12];
                    FuelUnit = request[15];
                    return ok;
                default:
                    return null;
            }
        }

        // Little-endian integer of `size` bytes.
        private static void Put(byte[] target, int at, double value, int size)
        {
            long v = (long)Math.Round(value);
            for (int i = 0; i < size; i++)
            {
                target[at + i] = (byte)(v >> (8 * i));
            }
        }
    }
}
