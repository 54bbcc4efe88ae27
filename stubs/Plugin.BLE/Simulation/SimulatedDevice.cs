// Stands in for a Bluetooth LE device of the simulated radio (the devices file's entries): its identity, its
// advertisements, its link, and its one service whose write characteristic's requests are answered on the notify
// characteristic some tens of milliseconds later, one answer after another.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Simulation
{
    public abstract class SimulatedDevice : IDevice
    {
        public const int AdvertisingIntervalMs = 1000;
        public const int AnswerDelayMs = 30;
        public const int LinkDropDelayMs = 100;

        private readonly IService _service;
        private readonly SimulatedCharacteristic _notify;
        private IReadOnlyList<AdvertisementRecord> _records = Array.Empty<AdvertisementRecord>();
        private DateTime _nextAdvertisement = DateTime.MinValue;
        private Task _answers = Task.CompletedTask;
        private int _link;
        private bool _connectable = true;

        protected SimulatedDevice(string kind, ushort service, ushort first, CharacteristicPropertyType firstProperties,
            ushort second, CharacteristicPropertyType secondProperties)
        {
            Kind = kind;
            var characteristics = new[]
            {
                new SimulatedCharacteristic(this, first, firstProperties),
                new SimulatedCharacteristic(this, second, secondProperties)
            };
            _notify = characteristics.First(c => c.Properties.HasFlag(CharacteristicPropertyType.Notify));
            _service = new SimulatedService(Uuid(service), characteristics);
        }

        public string Kind { get; }

        public Guid Id { get; internal set; }

        public string Name { get; set; }

        /// <summary>
        /// Stays at -60 or at whatever value is set, unlike Plugin.BLE, where a device's Rssi
        /// follows the signal strength of the advertisements it hears.
        /// </summary>
        public int Rssi { get; set; } = -60;

        // false: the device is out of reach: it never connects, and a link it has drops.
        public bool Connectable
        {
            get => _connectable;
            set
            {
                _connectable = value;
                if (!value && State == DeviceState.Connected)
                {
                    SetState(DeviceState.Disconnected);
                }
            }
        }

        // "AA:BB:CC:DD:EE:FF", most significant byte first.
        public string Mac { get; set; }

        public double Temperature { get; set; } = 25;

        public double Frequency { get; set; } = 9000;

        public double EmptyFrequency { get; set; } = 12000;

        public double FullFrequency { get; set; } = 6000;

        // When set, reported as it is instead of the value computed from the frequency.
        public double? Volume { get; set; }

        // Raw hex advertised as the manufacturer data instead of the generated record.
        public string ManufacturerData { get; set; }

        public DeviceState State { get; private set; }

        // Set by the power saving command: quiet (no advertising, no connecting) for the rest of the run.
        public bool PowerSaving { get; protected set; }

        public IReadOnlyList<AdvertisementRecord> AdvertisementRecords => _records;

        internal bool CanConnect => Connectable && !PowerSaving && SimulatedRadio.Find(Id) == this;

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            CheckConnected();
            return Task.FromResult<IReadOnlyList<IService>>(new[] { _service });
        }

        protected abstract byte[] GeneratedManufacturerData();

        protected virtual IEnumerable<AdvertisementRecord> ExtraRecords() => Enumerable.Empty<AdvertisementRecord>();

        protected virtual sbyte TxPowerLevel => 0;

        // Handles one write; runs under SimulatedRadio.Sync.
        protected abstract void Receive(byte[] data);

        internal bool Advertise(DateTime now)
        {
            lock (SimulatedRadio.Sync)
            {
                if (State == DeviceState.Connected || PowerSaving || now < _nextAdvertisement)
                {
                    return false;
                }
                _nextAdvertisement = now.AddMilliseconds(AdvertisingIntervalMs);
                var records = new List<AdvertisementRecord> { new AdvertisementRecord(AdvertisementRecordType.Flags, new byte[] { 0x06 }) };
                if (!string.IsNullOrEmpty(Name))
                {
                    records.Add(new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes(Name)));
                }
                records.AddRange(ExtraRecords());
                records.Add(new AdvertisementRecord(AdvertisementRecordType.TxPowerLevel, new[] { (byte)TxPowerLevel }));
                // least significant byte first, then the address type (01 = random), as Android hands it over
                records.Add(new AdvertisementRecord(AdvertisementRecordType.DeviceAddress, Enumerable.Reverse(MacBytes(Mac)).Concat(new byte[] { 0x01 }).ToArray()));
                var data = string.IsNullOrWhiteSpace(ManufacturerData) ? GeneratedManufacturerData() : HexBytes(ManufacturerData);
                records.Add(new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, data));
                _records = records;
                return true;
            }
        }

        internal void SetState(DeviceState state)
        {
            lock (SimulatedRadio.Sync)
            {
                if (state != DeviceState.Connecting)
                {
                    _link++;
                }
                if (state != DeviceState.Connected)
                {
                    // Plugin.BLE hands out new characteristics on the next link: the old one's listeners hear no more
                    _notify.Notifying = false;
                    _notify.DropListeners();
                }
                State = state;
            }
        }

        internal void CheckConnected()
        {
            if (State != DeviceState.Connected)
            {
                throw new InvalidOperationException($"{Name} is not connected.");
            }
        }

        internal void Write(byte[] data)
        {
            lock (SimulatedRadio.Sync)
            {
                CheckConnected();
                Receive(data ?? Array.Empty<byte>());
            }
        }

        // Queues an answer on this device's one worker; the link drops after it when dropLink is set.
        protected void Answer(byte[] answer, bool dropLink = false)
        {
            int link = _link;
            var due = DateTime.UtcNow.AddMilliseconds(AnswerDelayMs);
            _answers = _answers.ContinueWith(async _ =>
            {
                var wait = due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait);
                }
                lock (SimulatedRadio.Sync)
                {
                    if (link != _link || !_notify.Notifying)
                    {
                        return;
                    }
                }
                _notify.Update(answer);
                if (dropLink)
                {
                    await Task.Delay(LinkDropDelayMs);
                    lock (SimulatedRadio.Sync)
                    {
                        if (link == _link)
                        {
                            SetState(DeviceState.Disconnected);
                        }
                    }
                }
            }, TaskScheduler.Default).Unwrap();
        }

        // The app's CRC8Calc (Dallas/Maxim CRC-8).
        internal static byte Crc8(IReadOnlyList<byte> data, int start, int count)
        {
            byte crc = 0;
            for (int i = start; i < start + count; i++)
            {
                byte x = (byte)(data[i] ^ crc);
                crc = 0;
                if ((x & 0x01) > 0) crc ^= 0x5E;
                if ((x & 0x02) > 0) crc ^= 0xBC;
                if ((x & 0x04) > 0) crc ^= 0x61;
                if ((x & 0x08) > 0) crc ^= 0xC2;
                if ((x & 0x10) > 0) crc ^= 0x9D;
                if ((x & 0x20) > 0) crc ^= 0x23;
                if ((x & 0x40) > 0) crc ^= 0x46;
                if ((x & 0x80) > 0) crc ^= 0x8C;
            }
            return crc;
        }

        internal static Guid Uuid(ushort shortUuid) => new Guid($"0000{shortUuid:X4}-0000-1000-8000-00805F9B34FB");

        internal static byte[] HexBytes(string hex)
        {
            hex = new string(hex.Where(Uri.IsHexDigit).ToArray());
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        internal static byte[] MacBytes(string mac)
        {
            var bytes = HexBytes(mac ?? "");
            return bytes.Length == 6 ? bytes : throw new FormatException($"MAC '{mac}' is not 6 bytes.");
        }

        protected static byte[] Float(double value) => BitConverter.GetBytes((float)value);

        protected static byte[] U16(double value, bool bigEndian = false)
        {
            var v = (ushort)Math.Round(value);
            return bigEndian ? new[] { (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8) };
        }

        // Where the frequency stands between empty (0) and full (1), clamped.
        protected double Fraction()
        {
            double span = FullFrequency - EmptyFrequency;
            return span == 0 ? 0 : Math.Max(0, Math.Min(1, (Frequency - EmptyFrequency) / span));
        }
    }

    internal sealed class SimulatedService : IService
    {
        private readonly IReadOnlyList<ICharacteristic> _characteristics;

        public SimulatedService(Guid id, IReadOnlyList<ICharacteristic> characteristics)
        {
            Id = id;
            _characteristics = characteristics;
        }

        public Guid Id { get; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult(_characteristics);

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) => Task.FromResult(_characteristics.FirstOrDefault(c => c.Id == id));
    }

    internal sealed class SimulatedCharacteristic : ICharacteristic
    {
        private readonly SimulatedDevice _device;

        public SimulatedCharacteristic(SimulatedDevice device, ushort uuid, CharacteristicPropertyType properties)
        {
            _device = device;
            Id = SimulatedDevice.Uuid(uuid);
            Properties = properties;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }

        public byte[] Value { get; private set; } = Array.Empty<byte>();

        public CharacteristicPropertyType Properties { get; }

        public bool CanWrite => (Properties & (CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse)) != 0;

        internal bool Notifying { get; set; }

        internal void DropListeners() => ValueUpdated = null;

        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (!CanWrite)
            {
                throw new InvalidOperationException("Characteristic does not support write.");
            }
            _device.Write(data);
            return Task.FromResult(true);
        }

        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            if (!Properties.HasFlag(CharacteristicPropertyType.Notify))
            {
                throw new InvalidOperationException("Characteristic does not support update.");
            }
            _device.CheckConnected();
            Notifying = true;
            return Task.CompletedTask;
        }

        internal void Update(byte[] value)
        {
            Value = value;
            try
            {
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"ValueUpdated handler failed: {ex.Message}");
            }
        }
    }
}
