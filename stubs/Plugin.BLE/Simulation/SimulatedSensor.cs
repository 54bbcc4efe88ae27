// Stands in for the Bluetooth fuel sensor (devices file kind "sensor"): advertises `43 FF ...`, answers the frames
// `0C len id(3) cmd data crc` written to FFF1 on FFF2 from its state, which the commands change, and takes firmware
// in bootloader mode.
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE.Simulation
{
    public sealed class SimulatedSensor : SimulatedDevice
    {
        public const string DefaultPassword = "12345678";
        public const int FactoryBroadcastInterval = 1;
        public const int FactoryTxPower = 0;
        public const bool FactoryLed = true;
        public const bool FactoryRestartWork = true;
        public const int FactoryOutputMode = 0;
        public const int FactoryBroadcastProtocol = 0;
        public const int VersionType = 1;
        public const int MaxCalibrationPoints = 100;

        private readonly List<byte> _bootBuffer = new List<byte>();
        private List<byte> _record;
        private bool _recordOk;
        private int _recordLeft;
        private int _a7Run;
        private int _efRun;

        public SimulatedSensor()
            : base("sensor", 0xFFF0, 0xFFF2, CharacteristicPropertyType.Notify,
                0xFFF1, CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse)
        {
            Name = "TalveRa-FS";
        }

        public int FuelId { get; set; }

        public string Password { get; set; } = DefaultPassword;

        public double Voltage { get; set; } = 7.2;

        // 0 = 0-5000 value, 1 = level (mm), 2 = volume (L)
        public int OutputMode { get; set; } = FactoryOutputMode;

        public double Version { get; set; } = 1.0;

        public double PcbFrequency { get; set; } = 14000;

        public int BroadcastInterval { get; set; } = FactoryBroadcastInterval;

        public int TxPower { get; set; } = FactoryTxPower;

        public bool Led { get; set; } = FactoryLed;

        public bool RestartWork { get; set; } = FactoryRestartWork;

        public int BroadcastProtocol { get; set; } = FactoryBroadcastProtocol;

        // Points [data0to5000, levelMm, volumeL], at most 100.
        public List<double[]> Calibration { get; set; } = new List<double[]>();

        public bool Bootloader { get; private set; }

        // Firmware records taken whole since bootloader mode was last entered.
        public int FirmwareRecords { get; private set; }

        public double Value0To5000 => Fraction() * 5000;

        public double ReportedValue => Volume ?? (OutputMode == 1 || OutputMode == 2 ? Interpolate(OutputMode) : Value0To5000);

        protected override sbyte TxPowerLevel => (sbyte)TxPower;

        // 43 FF, fuel id (3, BE), output mode (top 4 bits) + voltage x100 (low 12 bits) BE, temperature / 0.125 (i16 BE),
        // frequency and reported value (floats LE).
        protected override byte[] GeneratedManufacturerData()
        {
            var modeVoltage = (OutputMode & 0x0F) << 12 | (int)Math.Round(Voltage * 100) & 0x0FFF;
            return new byte[] { 0x43, 0xFF }.Concat(Id3()).Concat(U16(modeVoltage, true)).Concat(I16BigEndian(Temperature / 0.125))
                .Concat(Float(Frequency)).Concat(Float(ReportedValue)).ToArray();
        }

        protected override void Receive(byte[] data)
        {
            if (data.Length > 0 && data.All(b => b == 0xA7))
            {
                _a7Run += data.Length;
                if (_a7Run >= 50)
                {
                    _a7Run = 0;
                    if (!Bootloader)
                    {
                        Bootloader = true;
                        FirmwareRecords = 0;
                        _efRun = 0;
                        _record = null;
                        _bootBuffer.Clear();
                    }
                    Answer(new byte[] { 0x77 });
                }
                return;
            }
            _a7Run = 0;
            if (Bootloader)
            {
                ReceiveFirmware(data);
                return;
            }
            if (data.Length < 7 || data[0] != 0x0C || data[1] + 2 != data.Length || Crc8(data, 1, data.Length - 2) != data[data.Length - 1])
            {
                return;
            }
            var id = Id3();
            bool dropLink = data[5] == 0x01 || data[5] == 0x02;
            var answer = Command(data[5], data.Skip(6).Take(data.Length - 7).ToArray());
            if (answer != null)
            {
                var frame = new List<byte> { 0x0C, (byte)(5 + answer.Length) };
                frame.AddRange(id);
                frame.Add(data[5]);
                frame.AddRange(answer);
                frame.Add(Crc8(frame, 1, frame.Count - 1));
                Answer(frame.ToArray(), dropLink);
            }
        }

        private byte[] Command(byte command, byte[] request)
        {
            var ok = new byte[] { 0x00 };
            var fail = new byte[] { 0x01 };
            int? arg = request.Length > 0 ? request[0] : (int?)null;
            switch (command)
            {
                case 0x01: // Restart: the link drops after the answer
                    return ok;
                case 0x02: // PowerSavingMode: the link drops after the answer, quiet from now on
                    PowerSaving = true;
                    return ok;
                case 0x03: // ChangeID
                    if (request.Length != 3)
                    {
                        return fail;
                    }
                    FuelId = request[0] << 16 | request[1] << 8 | request[2];
                    return ok;
                case 0x04: // RestoreFactoryDefaults
                    BroadcastInterval = FactoryBroadcastInterval;
                    TxPower = FactoryTxPower;
                    Led = FactoryLed;
                    RestartWork = FactoryRestartWork;
                    OutputMode = FactoryOutputMode;
                    BroadcastProtocol = FactoryBroadcastProtocol;
                    return ok;
                case 0x05: // SetEmpty
                    EmptyFrequency = Frequency;
                    return ok;
                case 0x06: // SetFull
                    FullFrequency = Frequency;
                    return ok;
                case 0x07: // Read_PCS_FREQ
                    return Float(PcbFrequency);
                case 0x0B: // SetAfterPowerCycle
                    if (arg == null) return fail;
                    RestartWork = arg != 0;
                    return ok;
                case 0x0D: // All
                    return new[] { (byte)BroadcastInterval, (byte)(Led ? 1 : 0), (byte)(RestartWork ? 1 : 0), (byte)(sbyte)TxPower }
                        .Concat(Float(EmptyFrequency)).Concat(Float(FullFrequency)).Concat(new[] { (byte)OutputMode }).ToArray();
                case 0x0E: // SetBroadcastInterval
                    if (arg == null) return fail;
                    BroadcastInterval = arg.Value;
                    return ok;
                case 0x0F: // SetBroadcastPower
                    if (arg == null) return fail;
                    TxPower = (sbyte)arg.Value;
                    return ok;
                case 0x10: // ChangeOutputMode
                    if (arg == null || arg > 2) return fail;
                    OutputMode = arg.Value;
                    return ok;
                case 0x11: // OpenOrCloseLED
                    if (arg == null) return fail;
                    Led = arg != 0;
                    return ok;
                case 0x12: // VerifyPassword: one byte per digit
                    return Digits(request) == Password ? ok : fail;
                case 0x13: // SetPassword
                    if (request.Length != 8 || request.Any(b => b > 9)) return fail;
                    Password = Digits(request);
                    return ok;
                case 0x14: // GetData
                    return U16(Voltage * 100, true).Concat(I16BigEndian(Temperature / 0.125))
                        .Concat(new[] { (byte)Math.Round(Version * 10), (byte)VersionType })
                        .Concat(Float(FullFrequency)).Concat(Float(EmptyFrequency)).Concat(Float(Frequency)).Concat(Float(ReportedValue)).ToArray();
                case 0x15: // GetCalibrationData: 10 points from the index asked
                    var points = new List<byte>();
                    for (int i = (arg ?? 0); i < (arg ?? 0) + 10; i++)
                    {
                        var p = i < Calibration.Count ? Calibration[i] : new double[3];
                        points.AddRange(Float(p[2]).Concat(U16(p[1])).Concat(U16(p[0])));
                    }
                    return points.ToArray();
                case 0x16: // WriteCalibrationData: start index + 10 points
                    return WriteCalibration(request) ? ok : fail;
                case 0x1B: // Read0To5000
                    return Float(Value0To5000);
                case 0x20: // ReadMacAddress: last byte of the MAC first
                    return Enumerable.Reverse(MacBytes(Mac)).ToArray();
                case 0x21: // GetBroadcastProtocol / SetBroadcastProtocol
                    if (arg != null)
                    {
                        BroadcastProtocol = arg.Value;
                    }
                    return new[] { (byte)BroadcastProtocol };
                default:
                    return null;
            }
        }

        // Writing from index 0 starts a new table; the table ends at the first all-zero point after the first.
        private bool WriteCalibration(byte[] request)
        {
            int start = request.Length > 0 ? request[0] : MaxCalibrationPoints;
            if (request.Length < 81 || start >= MaxCalibrationPoints)
            {
                return false;
            }
            var table = start == 0 ? new List<double[]>() : Calibration.ToList();
            while (table.Count < start + 10)
            {
                table.Add(new double[3]);
            }
            for (int i = 0; i < 10; i++)
            {
                int at = 1 + i * 8;
                table[start + i] = new double[]
                {
                    BitConverter.ToUInt16(request, at + 6), BitConverter.ToUInt16(request, at + 4), Math.Round(BitConverter.ToSingle(request, at), 3)
                };
            }
            int count = 1;
            while (count < table.Count && count < MaxCalibrationPoints && table[count].Any(v => v != 0))
            {
                count++;
            }
            Calibration = table.Take(count).ToList();
            return true;
        }

        // The table's level (column 1) or volume (column 2) at the 0-5000 value, linearly interpolated.
        private double Interpolate(int column)
        {
            var points = Calibration.OrderBy(p => p[0]).ToList();
            if (points.Count == 0)
            {
                return 0;
            }
            double x = Value0To5000;
            if (x <= points[0][0])
            {
                return points[0][column];
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (x <= points[i][0])
                {
                    var a = points[i - 1];
                    var b = points[i];
                    return a[column] + (b[column] - a[column]) * (x - a[0]) / (b[0] - a[0]);
                }
            }
            return points[points.Count - 1][column];
        }

        // Bootloader mode: packets `DD L R data crc`; a record (2-byte BE length + that many bytes) whose packets all
        // came right is answered 77 after its last packet (R = 0); 128 x EF leaves bootloader mode.
        private void ReceiveFirmware(byte[] data)
        {
            if (data.Length == 0 || data[0] == 0x0C)
            {
                return;
            }
            if (data.All(b => b == 0xEF))
            {
                _efRun += data.Length;
                if (_efRun >= 128)
                {
                    Bootloader = false;
                    if (FirmwareRecords > 0)
                    {
                        Version = Math.Round(Version + 0.1, 1);
                    }
                }
                return;
            }
            _efRun = 0;
            _bootBuffer.AddRange(data);
            while (_bootBuffer.Count > 0)
            {
                if (_bootBuffer[0] != 0xDD)
                {
                    _bootBuffer.RemoveAt(0);
                    continue;
                }
                if (_bootBuffer.Count < 2 || _bootBuffer.Count < _bootBuffer[1] + 2)
                {
                    return;
                }
                var packet = _bootBuffer.GetRange(0, _bootBuffer[1] + 2).ToArray();
                _bootBuffer.RemoveRange(0, packet.Length);
                FirmwarePacket(packet);
            }
        }

        private void FirmwarePacket(byte[] packet)
        {
            int left = packet[2];
            if (_record == null || left != _recordLeft - 1)
            {
                _record = new List<byte>();
                _recordOk = true;
            }
            _recordOk &= packet[1] >= 2 && Crc8(packet, 1, packet.Length - 2) == packet[packet.Length - 1];
            _recordLeft = left;
            _record.AddRange(packet.Skip(3).Take(packet[1] - 2));
            if (left != 0)
            {
                return;
            }
            if (_recordOk && _record.Count >= 2 && _record.Count == 2 + (_record[0] << 8 | _record[1]))
            {
                FirmwareRecords++;
                Answer(new byte[] { 0x77 });
            }
            _record = null;
        }

        private byte[] Id3() => new[] { (byte)(FuelId >> 16), (byte)(FuelId >> 8), (byte)FuelId };

        private static byte[] I16BigEndian(double value)
        {
            var v = (short)Math.Round(value);
            return new[] { (byte)(v >> 8), (byte)v };
        }

        private static string Digits(byte[] request) => string.Concat(request.Select(b => b.ToString()));
    }
}
