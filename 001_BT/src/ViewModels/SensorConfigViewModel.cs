/*
 * Holds bindable sensor settings and posts BLE readings to a web service. SensorConfigViewModel
 * raises PropertyChanged through OnPropertyChanged. Most setters skip the notice when the value is
 * unchanged, while MaxOutputFrequency, MinOutputFrequency and Height notify on every set, and the
 * plain auto-properties never notify. WebServiceViewModel flattens a BLEDevice into AG_BFLS_Data
 * and serializes it. It wraps that JSON text with a procedure name in an outer JSON object and
 * posts it, and the reply's d string is parsed a second time as a BleMsg. Failures return null or
 * a BleMsg holding just the exception message.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BT.Class;
using BT.ViewModels;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace BT.ViewModels
{
    public class SensorConfigViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts at DateTime.MinValue, so any real read time compares later than the unset value.
        /// </summary>
        public DateTime LastReadSensorTime { get; set; }= DateTime.MinValue;
        public byte AutoSetFull { get; set; }
        public byte AutocalibMode { get; set; }
        private short max_output_frequency;
        /// <summary>
        /// Unlike the guarded setters below, this and MinOutputFrequency raise a notice even when
        /// the same value is assigned again.
        /// </summary>
        public short MaxOutputFrequency { get { return max_output_frequency; } set { max_output_frequency = value; OnPropertyChanged(); } }
        private short min_output_frequency;
        public short MinOutputFrequency { get { return min_output_frequency; } set { min_output_frequency = value; OnPropertyChanged(); } }
        public bool SensorIsConnected { get; set; }
        public bool BluetoothIsConnected { get; set; }

        /// <summary>
        /// Each guarded property stores its value in a private auto-property like this one. Only
        /// the public wrapper raises PropertyChanged, and only when the new value differs.
        /// </summary>
        private byte output_type { get; set; } = 0;
        public byte OutputType
        {
            get { return output_type; }
            set
            {
                if (output_type != value)
                {
                    output_type = value;
                    OnPropertyChanged();
                }
            }
        }

        private string sensor_type { get; set; } = "";
        public string SensorType
        {
            get { return sensor_type; }
            set
            {
                if (sensor_type != value)
                {
                    sensor_type = value;
                    OnPropertyChanged();
                }
            }
        }

        private short height;
        /// <summary>
        /// Notifies on every set, without the equality check the neighbouring properties use.
        /// </summary>
        public short Height { get { return height; } set { height = value; OnPropertyChanged(); } }

        /// <summary>
        /// Backing store for LevelMin, spelled level_nin.
        /// </summary>
        private short level_nin { get; set; } = 0;
        public short LevelMin
        {
            get { return level_nin; }
            set
            {
                if (level_nin != value)
                {
                    level_nin = value;
                    OnPropertyChanged();
                }
            }
        }

        private short level_max { get; set; } = 0;
        public short LevelMax
        {
            get { return level_max; }
            set
            {
                if (level_max != value)
                {
                    level_max = value;
                    OnPropertyChanged();
                }
            }
        }

        private int filter_time { get; set; } = 0;
        public int FilterTime
        {
            get { return filter_time; }
            set
            {
                if (filter_time != value)
                {
                    filter_time = value;
                    OnPropertyChanged();
                }
            }
        }

        private int address { get; set; } = 0;
        public int Address
        {
            get { return address; }
            set
            {
                if (address != value)
                {
                    address = value;
                    OnPropertyChanged();
                }
            }
        }

        private string pcb_version { get; set; } = "";
        /// <summary>
        /// The public name PCSVersion wraps pcb_version, so bindings must use PCSVersion.
        /// </summary>
        public string PCSVersion
        {
            get { return pcb_version; }
            set
            {
                if (pcb_version != value)
                {
                    pcb_version = value;
                    OnPropertyChanged();
                }
            }
        }

        private string firmware_version { get; set; } = "";
        public string FirmwareVersion
        {
            get { return firmware_version; }
            set
            {
                if (firmware_version != value)
                {
                    firmware_version = value;
                    OnPropertyChanged();
                }
            }
        }

        private string sn { get; set; } = "";
        public string SN
        {
            get { return sn; }
            set
            {
                if (sn != value)
                {
                    sn = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts true, while the other fuel flags start false.
        /// </summary>
        private bool fuel_units { get; set; } = true;
        public bool FuelUnits
        {
            get { return fuel_units; }
            set
            {
                if (fuel_units != value)
                {
                    fuel_units = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool fuel_level { get; set; }
        public bool FuelLevel
        {
            get { return fuel_level; }
            set
            {
                if (fuel_level != value)
                {
                    fuel_level = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool fuel_volume { get; set; }
        public bool FuelVolume
        {
            get { return fuel_volume; }
            set
            {
                if (fuel_volume != value)
                {
                    fuel_volume = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool fuel_volume_percentage { get; set; }
        public bool FuelVolumePercentage
        {
            get { return fuel_volume_percentage; }
            set
            {
                if (fuel_volume_percentage != value)
                {
                    fuel_volume_percentage = value;
                    OnPropertyChanged();
                }
            }
        } 

        /// <summary>
        /// With no argument, CallerMemberName supplies the calling property's name, so the
        /// OutputType setter raises a notice for OutputType. With no subscribers, the
        /// null-conditional call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<SensorOutputType> _sensorOutputOptions;
        public ObservableCollection<SensorOutputType> SensorOutputOptions
        {
            get { return _sensorOutputOptions; }
            set 
            {
                if (_sensorOutputOptions != value)
                {
                    _sensorOutputOptions = value;
                    // Passes the name explicitly, which matches what CallerMemberName would supply
                    // here.
                    OnPropertyChanged("SensorOutputOptions");
                }
            }
        }

        /// <summary>
        /// Seeds two choices each time a view model is created: Analog paired with 0 and Frequency
        /// with 1. The notice raised here has no subscribers yet.
        /// </summary>
        public SensorConfigViewModel()
        {
            SensorOutputOptions = new ObservableCollection<SensorOutputType>
            {
                new SensorOutputType { Name = "Analog", Volume = 0 },
                new SensorOutputType { Name = "Frequency", Volume = 1 },
            };
        }
    }

    /// <summary>
    /// Plain name and code pair with no change notices, so editing an item after it is bound does
    /// not refresh the view.
    /// </summary>
    public class SensorOutputType
    {
        private sbyte _volume;
        private string name;

        public sbyte Volume
        {
            get
            {
                return _volume;
            }

            set
            {
                _volume = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }
    }

    /// <summary>
    /// Upload payload. Json.NET writes these property names as the JSON keys, including the
    /// lower-case bleId.
    /// </summary>
    public class AG_BFLS_Data
    {
        public string bleId { get; set; }
        public string SerialNumber { get; set; }
        public double Temperature { get; set; }
        public string Version { get; set; }
        public string BleMac { get; set; }

        public sbyte Protocol { get; set; }

        public string PCB_Frequency { get; set; }
        public string Voltage { get; set; }
        public string FrequencyFull { get; set; }

        public string FrequencyEmpty { get; set; }
        public string Frequency { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// Outer reply shape: d holds a JSON string that is parsed again into a BleMsg.
    /// </summary>
    class service_d
    {
        public string d { get; set; }
    }

    public class BleMsg
    {
        public string Type { get; set; }
        public string Message { get; set; }
    }

    public class WebServiceViewModel
    {
        /// <summary>
        /// Endpoint used only when Config.ServerUrl is null.
        /// </summary>
        private readonly string _serverServiceUrl = "https://live.sensorlog.example/TalveRa_WebService.svc/BLELog";

        /// <summary>
        /// Copies fields one to one, with bleId taken from the device's Id as text. A null device
        /// or BleDevice throws here, which UploadBLE_Log turns into a null result.
        /// </summary>
        public AG_BFLS_Data GetBFLSData(BLEDevice bLEDevice)
        {
            return new AG_BFLS_Data
            {
                bleId = bLEDevice.BleDevice.Id.ToString(),
                SerialNumber = bLEDevice.SerialNumber,
                Temperature = bLEDevice.Temperature,
                Version = bLEDevice.Version,
                BleMac = bLEDevice.Mac,
                Protocol = bLEDevice.Broadcast_data_protocol,
                PCB_Frequency = bLEDevice.PCB_Frequency,
                Voltage = bLEDevice.Voltage,
                FrequencyFull = bLEDevice.FrequencyFull,
                FrequencyEmpty = bLEDevice.FrequencyEmpty,
                Frequency = bLEDevice.Frequency,
                Time = bLEDevice.Time,
            };
        }

        /// <summary>
        /// Returns null if building or serializing the payload throws. Failures inside the request
        /// come back as a BleMsg instead.
        /// </summary>
        public async Task<BleMsg> UploadBLE_Log(BLEDevice bLEDevice)
        {
            try
            {
                
                string param = JsonConvert.SerializeObject(GetBFLSData(bLEDevice));
                // The key field is sent empty, and InsertBLELog goes out as the procedure name.
                return await ResponseMessage("", "InsertBLELog", param);

            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same path as the BLEDevice overload but skips GetBFLSData, so only serialization can
        /// throw before the request.
        /// </summary>
        public async Task<BleMsg> UploadBLE_Log(AG_BFLS_Data bflsData)
        {
            try
            {
                string param = JsonConvert.SerializeObject(bflsData);
                return await ResponseMessage("", "InsertBLELog", param);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends an object with key, proName and json, where json is the payload as a string, so
        /// the payload travels JSON-encoded inside JSON. On success the result is the BleMsg parsed
        /// from the reply. On any exception, a BleMsg with only Message set is returned.
        /// </summary>
        private async Task<BleMsg> ResponseMessage(string key, string proName, string json)
        {
            BleMsg bleMsg = new BleMsg();

            // A new HttpClient is created and disposed for each call.
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {

                    JObject jObject = new JObject();
                    jObject.Add("key", key);
                    jObject.Add("proName", proName);
                    jObject.Add("json", json);

                    // JObject.ToString emits indented JSON text, sent as UTF-8 with a JSON content
                    // type.
                    HttpContent httpContent = new StringContent(jObject.ToString(), Encoding.UTF8, "application/json");

                    using (HttpResponseMessage httpResponse = await httpClient.PostAsync(Config.ServerUrl ?? _serverServiceUrl, httpContent))
                    {
                        // A non-success status throws HttpRequestException, so its message ends up
                        // in Message via the first catch.
                        httpResponse.EnsureSuccessStatusCode();
                        // The reply is decoded twice: first the wrapper, then its d string as a
                        // BleMsg.
                        service_d responseContent = JsonConvert.DeserializeObject<service_d>(await httpResponse.Content.ReadAsStringAsync());
                        return JsonConvert.DeserializeObject<BleMsg>(responseContent.d);
                    }
                }
                catch (HttpRequestException ex)
                {
                    // All three catches do the same thing: Message gets the exception text and
                    // Type stays null.
                    bleMsg.Message = ex.Message;
                }
                catch (JsonException ex)
                {
                    bleMsg.Message = ex.Message;
                }
                catch (Exception ex)
                {
                    bleMsg.Message = ex.Message;
                }
            }

            // Reached only after an exception, since the success path returns inside the using
            // block.
            return bleMsg;
        }
    }
}
