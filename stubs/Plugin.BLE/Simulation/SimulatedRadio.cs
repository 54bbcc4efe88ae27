// Stands in for the phone's Bluetooth radio and the devices around it: the devices come from a JSON devices file
// (DESIGN.md "Devices file"), which is re-read when it changes so that a user can change a device while the app runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.BLE.Simulation
{
    public static class SimulatedRadio
    {
        public const int FileCheckMs = 500;

        internal static readonly object Sync = new object();

        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        });

        private static Dictionary<Guid, JObject> _entries = new Dictionary<Guid, JObject>();
        private static string _path;
        private static DateTime _stamp;
        private static Timer _watch;

        public static IReadOnlyList<SimulatedDevice> Devices { get; private set; } = Array.Empty<SimulatedDevice>();

        // Replaces the devices with the file's and watches the file.
        public static void Load(string devicesJsonPath)
        {
            lock (Sync)
            {
                var path = Path.GetFullPath(devicesJsonPath);
                var stamp = File.GetLastWriteTimeUtc(path);
                Replace(File.ReadAllText(path));
                _path = path;
                _stamp = stamp;
                _watch = _watch ?? new Timer(_ => Refresh(), null, FileCheckMs, FileCheckMs);
            }
        }

        // Replaces the devices with those of the JSON text (no file watched).
        public static void LoadJson(string json)
        {
            lock (Sync)
            {
                Replace(json);
                _path = null;
            }
        }

        public static SimulatedDevice Find(Guid id) => Devices.FirstOrDefault(d => d.Id == id);

        private static void Replace(string json)
        {
            // Each load puts a new SimulatedBluetoothLE in CrossBluetoothLE.Current, so an adapter
            // taken before the load is no longer the current one. In Plugin.BLE, Current has no
            // setter and stays one instance for the life of the process.
            CrossBluetoothLE.Current = new SimulatedBluetoothLE();
            Devices = Array.Empty<SimulatedDevice>();
            _entries = new Dictionary<Guid, JObject>();
            Apply(json);
        }

        private static void Refresh()
        {
            lock (Sync)
            {
                try
                {
                    if (_path == null || File.GetLastWriteTimeUtc(_path) == _stamp)
                    {
                        return;
                    }
                    _stamp = File.GetLastWriteTimeUtc(_path);
                    Apply(File.ReadAllText(_path));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Devices file {_path}: {ex.Message}");
                }
            }
        }

        // Devices of the same id take the values that changed in the file; new ones appear, removed ones go.
        private static void Apply(string json)
        {
            var array = JArray.Parse(json);
            var devices = new List<SimulatedDevice>();
            var entries = new Dictionary<Guid, JObject>();
            for (int i = 0; i < array.Count; i++)
            {
                var entry = array[i] as JObject ?? throw new FormatException($"Device {i + 1} is not an object.");
                var kind = (string)entry["kind"];
                var mac = (string)entry["mac"];
                var id = entry["id"] != null ? Guid.Parse((string)entry["id"]) : Guid.Empty;
                if (mac == null)
                {
                    mac = id != Guid.Empty ? id.ToString("N").Substring(20) : DerivedMac((string)entry["name"] + "#" + i);
                }
                var macBytes = SimulatedDevice.MacBytes(mac);
                if (id == Guid.Empty)
                {
                    id = new Guid("00000000-0000-0000-0000-" + BitConverter.ToString(macBytes).Replace("-", ""));
                }
                if (entries.ContainsKey(id))
                {
                    throw new FormatException($"Device {i + 1}: id {id} is given twice.");
                }
                var device = Devices.FirstOrDefault(d => d.Id == id && d.Kind == kind);
                var changes = entry;
                if (device == null)
                {
                    device = kind == "sensor" ? new SimulatedSensor() : kind == "configurator" ? (SimulatedDevice)new SimulatedConfigurator()
                        : throw new FormatException($"Device {i + 1}: kind must be \"sensor\" or \"configurator\".");
                    device.Id = id;
                    device.Mac = BitConverter.ToString(macBytes).Replace("-", ":");
                    int low = macBytes[3] << 16 | macBytes[4] << 8 | macBytes[5];
                    if (device is SimulatedSensor sensor && entry["fuelId"] == null)
                    {
                        sensor.FuelId = low;
                    }
                    if (device is SimulatedConfigurator configurator && entry["serialNumber"] == null)
                    {
                        configurator.SerialNumber = low;
                    }
                }
                else if (_entries.TryGetValue(id, out var previous))
                {
                    changes = new JObject(entry.Properties().Where(p => !JToken.DeepEquals(p.Value, previous[p.Name])));
                }
                Serializer.Populate(changes.CreateReader(), device);
                device.Mac = BitConverter.ToString(SimulatedDevice.MacBytes(device.Mac)).Replace("-", ":");
                devices.Add(device);
                entries[id] = entry;
            }
            Devices = devices;
            _entries = entries;
        }

        // A random static address (top two bits set) from a stable hash of the text.
        private static string DerivedMac(string text)
        {
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(text))
            {
                hash = (hash ^ b) * 16777619;
            }
            return $"C0:A8:{(byte)(hash >> 24):X2}:{(byte)(hash >> 16):X2}:{(byte)(hash >> 8):X2}:{(byte)hash:X2}";
        }
    }
}
