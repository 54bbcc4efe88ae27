/*
 * Holds the state of one scanned BLE device and turns its raw advertisement bytes into values that
 * pages can bind to. Most properties raise PropertyChanged only when their value really changes,
 * and some also raise the visibility flag that depends on them. SetData is the entry point. It
 * reads the first two bytes as a hex prefix, stores the remaining bytes in Data and stamps Time,
 * then hands off to one parser. Each parser reads fixed offsets in Data and fills the display
 * properties and BluetoothType. The class also carries the command, OTA and calibration queues,
 * thread-wrapped flags and per-page view models that other code shares through this object.
 */
using System;
using System.Linq;
using BT.ViewModels;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Device = Xamarin.Forms.Device;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BT.Class
{
    public class BLEDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Android loads the icon font by asset file name plus a "#Regular" suffix. Every other
        /// platform gets a bare font family name.
        /// </summary>
        public string FontAwesomeFamily => Device.RuntimePlatform == "Android"
            ? "FontAwesome5Solid.otf#Regular"
            : "FontAwesome5Pro-Solid";

        public ICharacteristic Characteristic;

        public IDevice BleDevice;

        /// <summary>
        /// Advertisement payload without its two prefix bytes. SetData replaces it whenever the
        /// packet passes the length check for its prefix, and the parsers index into it at fixed
        /// offsets.
        /// </summary>
        public byte[] Data;

        public SensorConfigViewModel SensorConfigViewModel = new SensorConfigViewModel();

        /// <summary>
        /// The flag's value lives in a ThreadSafeProperty wrapper. The public StopAutoCommand
        /// property only forwards to its Value, and the other wrapped flags below follow the same
        /// pattern.
        /// </summary>
        private ThreadSafeProperty<bool> _stopAutoCommand { get; set; } = new ThreadSafeProperty<bool>(false);

        /// <summary>
        /// 启动或停止自动设备
        /// </summary>
        public bool StopAutoCommand
        {
            get => _stopAutoCommand.Value;
            set => _stopAutoCommand.Value = value;
        }

        /// <summary>
        /// 启动或停止标定读取线程
        /// </summary>
        public bool IsLoadCalibration { get; set; }

        /// <summary>
        /// 标定数据读取索引累计记录
        /// </summary>
        public int CalibrationIndex { get; set; }

        public OtaUpdater otaUpdater = new OtaUpdater();

        public string NewPassword { get; set; }

        public bool Restart_manually { get; set; }

        public string CurrentPageName { get; set; }

        /// <summary>
        /// Starts as true, unlike the other wrapped flags, so a new device begins with
        /// StopScanThread already set.
        /// </summary>
        private ThreadSafeProperty<bool> _stopScanThread { get; set; } = new ThreadSafeProperty<bool>(true);

        public bool StopScanThread
        {
            get => _stopScanThread.Value;
            set => _stopScanThread.Value = value;
        }

        /// <summary>
        /// OTA队列
        /// </summary>
        public ThreadSafeQueueCache<byte[]> OTAQueueCache = new ThreadSafeQueueCache<byte[]>(500);

        public ThreadSafeQueueCache<byte[]> CalibrationDataQueueCache = new ThreadSafeQueueCache<byte[]>(101);

        public InputCalibrationData MaxCalibrationData { get; set; } = new InputCalibrationData();

        /// <summary>
        /// 接收到读取标定清除数据完成命令返回数据为1 设置为true,future发送列表第一条命令
        /// </summary>
        public bool IsSendCalibrationData { get; set; }

        public ThreadSafeQueueCache<byte[]> CommandQueueCache = new ThreadSafeQueueCache<byte[]>(15);

        #region datalogging页面

        private ThreadSafeProperty<bool> _isDisplayLogging { get; set; } = new ThreadSafeProperty<bool>(false);
        /// <summary>
        /// 如果此变量为true,则正在读取日志不需要实时更新LoggingData工作正常读取变量
        /// </summary>
        public bool IsDisplayLogging
        {
            get => _isDisplayLogging.Value;

            set => _isDisplayLogging.Value = value;
        }

        public DataLoggingViewModel DataLoggingView = new DataLoggingViewModel();

        #endregion

        #region 标定页面

        public CalibrationViewModel CalibrationView = new CalibrationViewModel();

        public InputCalibrationDataViewModel InputCalibrationDataView = new InputCalibrationDataViewModel();

        #endregion

        #region 保存数据库页面

        /// <summary>
        /// Both colours are read from Application.Current.Resources when the field is initialised.
        /// Application.Current and both resource keys must therefore exist before any BLEDevice is
        /// constructed.
        /// </summary>
        private Color _backgroundColor = (Color)Application.Current.Resources["PrimaryLighterColor"];

        private Color _backcolor = (Color)Application.Current.Resources["PrimaryColor"];

        public BluetoothTypeEnum BluetoothType { get; set; }

        /// <summary>
        /// Raises a change only when the colour differs, so assigning the current colour again does
        /// not trigger a redraw.
        /// </summary>
        public Color SaveDBBackColor
        {
            get=> _backgroundColor;
            set
            {
                if (_backgroundColor != value)
                {
                    _backgroundColor = value;
                    OnPropertyChanged(nameof(SaveDBBackColor));
                }
            }
        }

        public bool IsErrorData { get; set; }

        public Color SaveOkBackColor
        {
            get => _backcolor;
            set
            {
                if (_backcolor != value)
                {
                    _backcolor = value;
                    OnPropertyChanged(nameof(SaveOkBackColor));
                }
            }
        }

        #endregion


        #region 首页

        /// <summary>
        /// Starts from Config.IsDebug. IsMessageCountVisible, IsBroadcastIntervalVisible and
        /// IsManufacturerVisible all read it.
        /// </summary>
        private bool is_debug = Config.IsDebug;
        public bool IsDebug
        {
            get => is_debug;
            set
            {
                if (is_debug != value)
                {
                    is_debug = value;
                    OnPropertyChanged(nameof(IsDebug));
                }
            }
        }


        /// <summary>
        /// Computed from the same field as IsDebug. It raises no change event of its own.
        /// </summary>
        public bool IsNotDebug
        {
            get => !(is_debug);
        }


        public bool BLEFuelSensor { get; set; }

        public string SerialNumber { get; set; }

        private string device_name = "";
        public string DeviceName
        {
            get => device_name;
            set
            {
                if (device_name != value)
                {
                    device_name = value;
                    OnPropertyChanged(nameof(DeviceName));
                }
            }
        }

        /// <summary>
        /// Default width of 360, kept in a wrapper like the flags above.
        /// </summary>
        private ThreadSafeProperty<double> customShadowFrameWidth { get; set; } = new ThreadSafeProperty<double>(360);


        public double CustomShadowFrameWidth
        {
            get => customShadowFrameWidth.Value;
            set => customShadowFrameWidth.Value = value;
        }

        private ThreadSafeProperty<bool> _autoscroll { get; set; } = new ThreadSafeProperty<bool>(true);
        public bool Autoscroll
        {
            get
            {
                return _autoscroll.Value;
            }
            set
            {
                _autoscroll.Value = value;
            }
        }

        private ThreadSafeProperty<bool> _isLogging { get; set; } = new ThreadSafeProperty<bool>(true);
        public bool IsLogging
        {
            get => _isLogging.Value;
            set => _isLogging.Value = value;
        }

        private string _txPower = "";
        public string TxPower
        {
            get => _txPower;
            set
            {
                if (_txPower != value)
                {
                    _txPower = value;
                    OnPropertyChanged(nameof(TxPower));
                }
            }
        }

        private string _title = "";
        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// 底层的7.2 接口属性
        /// </summary>
        private ObservableCollection<BluetoothBroadcastDataProtocol> bluetoothBroadcastDataProtocol;
        /// <summary>
        /// The setter only stores the collection and raises no change. Callers that need the UI to
        /// refresh should rebuild the list through BluetoothBroadcastDataProtocolViewModel instead.
        /// </summary>
        public ObservableCollection<BluetoothBroadcastDataProtocol> BluetoothBroadcastDataProtocolCollection
        {
            get => bluetoothBroadcastDataProtocol;
            set => bluetoothBroadcastDataProtocol = value;
        }
        /// <summary>
        /// Replaces the option list with two entries whose Volume values are 0 and 1, then raises a
        /// change for the collection property so bound pickers reload.
        /// </summary>
        public void BluetoothBroadcastDataProtocolViewModel()
        {
            bluetoothBroadcastDataProtocol = new ObservableCollection<BluetoothBroadcastDataProtocol>
            {
                new BluetoothBroadcastDataProtocol{Volume = 0,Name="TalveRa"},
                new BluetoothBroadcastDataProtocol{Volume = 1,Name="Dominator"}
            };
            OnPropertyChanged(nameof(BluetoothBroadcastDataProtocolCollection));
        }

        /// <summary>
        /// 传输的协议
        /// </summary>
        private sbyte _broadcast_data_protocol;
        /// <summary>
        /// Holds the protocol value that is selected or reported, as an sbyte, and matches the
        /// Volume field of the option entries.
        /// </summary>
        public sbyte Broadcast_data_protocol
        {
            get => _broadcast_data_protocol;
            set
            {
                if (_broadcast_data_protocol != value)
                {
                    _broadcast_data_protocol = value;
                    OnPropertyChanged(nameof(Broadcast_data_protocol));
                }
            }
        }

        /// <summary>
        /// 底层广播发射功率
        /// </summary>
        private ObservableCollection<BluetoothBroadcastPower> bluetoothBroadcastPowersCollection;
        public ObservableCollection<BluetoothBroadcastPower> BluetoothBroadcastPowersCollection
        {
            get => bluetoothBroadcastPowersCollection;
            set => bluetoothBroadcastPowersCollection = value;
        }
        /// <summary>
        /// Builds nine transmit-power options from -40 to +4 dBm. Volume holds the numeric dBm
        /// value and Name holds its label. The method then notifies the bound collection, because
        /// the property setter does not.
        /// </summary>
        public void BluetoothBroadcastPowerViewModel()
        {
            bluetoothBroadcastPowersCollection = new ObservableCollection<BluetoothBroadcastPower>
            {
                new BluetoothBroadcastPower{Volume = -40,Name="-40 dBm"},
                new BluetoothBroadcastPower{Volume = -20,Name="-20 dBm"},
                new BluetoothBroadcastPower{Volume = -16,Name="-16 dBm"},
                new BluetoothBroadcastPower{Volume = -12,Name="-12 dBm"},
                new BluetoothBroadcastPower{Volume = -8,Name="-8 dBm"},
                new BluetoothBroadcastPower{Volume = -4,Name="-4 dBm"},
                new BluetoothBroadcastPower{Volume = 0,Name="0 dBm"},
                new BluetoothBroadcastPower{Volume = 3,Name="+3 dBm"},
                new BluetoothBroadcastPower{Volume = 4,Name="+4 dBm"}
            };
            OnPropertyChanged(nameof(BluetoothBroadcastPowersCollection));
        }
        /// <summary>
        /// LED 灯
        /// </summary>
        private bool _ledStatus;
        public bool LEDStatus
        {
            get => _ledStatus;
            set
            {
                if (_ledStatus != value)
                {
                    _ledStatus = value;
                    OnPropertyChanged(nameof(LEDStatus));
                }
            }
        }
        /// <summary>
        /// 密码结果
        /// </summary>
        private bool _passwordCorrect;
        public bool PasswordCorrect
        {
            get => _passwordCorrect;
            set
            {
                if (_passwordCorrect != value)
                {
                    _passwordCorrect = value;
                    OnPropertyChanged(nameof(PasswordCorrect));
                }
            }
        }
        /// <summary>
        /// Plain auto-property, so changing it raises no PropertyChanged.
        /// </summary>
        public bool IsCheckPassword { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        private string _password = "12345678";
        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value;
                    OnPropertyChanged(nameof(Password));
                }
            }
        }
        /// <summary>
        /// 发射功率
        /// </summary>
        private sbyte _transmittingPower;
        public sbyte TransmittingPower
        {
            get => _transmittingPower;
            set
            {
                if (_transmittingPower != value)
                {
                    _transmittingPower = value;
                    OnPropertyChanged(nameof(TransmittingPower));
                }
            }
        }

        private string _generalTitle;
        public string GeneralTitle
        {
            get => _generalTitle;
            set
            {
                if (_generalTitle != value)
                {
                    _generalTitle = value;
                    OnPropertyChanged(nameof(GeneralTitle));
                }
            }
        }

        public string Flags { get; set; }

        public string UuidsComplete16Bit { get; set; }

        public string MacAddress { get; set; }

        private string _uuid;
        /// <summary>
        /// Filled by the sensor parsers as "MAC:…" or "UUID:…", depending on what the device
        /// identifier looks like.
        /// </summary>
        public string UUID_MAC
        {
            get => _uuid;
            set
            {
                if (_uuid != value)
                {
                    _uuid = value;
                    OnPropertyChanged(nameof(UUID_MAC));
                }
            }
        }

        private string _fuelIdHex;
        public string FuelIdHex
        {
            get => _fuelIdHex;
            set
            {
                if (_fuelIdHex != value)
                {
                    _fuelIdHex = value;
                    OnPropertyChanged(nameof(FuelIdHex));
                }
            }
        }

        /// <summary>
        /// 设置Fuel id 的变量
        /// </summary>
        public int NewFuelId { get; set; }

        private int _fuelId;
        public int FuelId
        {
            get => _fuelId;
            set
            {
                if (_fuelId != value)
                {
                    _fuelId = value;
                    OnPropertyChanged(nameof(FuelId));
                }
            }
        }

        private string _voltage;
        public string Voltage
        {
            get => _voltage;
            set
            {
                if (_voltage != value)
                {
                    _voltage = value;
                    OnPropertyChanged(nameof(Voltage));
                }
            }
        }

        private double _temperature;
        public double Temperature
        {
            get => _temperature;
            set
            {
                if (_temperature != value)
                {
                    _temperature = value;
                    OnPropertyChanged(nameof(Temperature));
                }
            }
        }

        private string _temp;
        public string Temp
        {
            get => _temp;
            set
            {
                if (_temp != value)
                {
                    _temp = value;
                    OnPropertyChanged(nameof(Temp));
                }
            }
        }

        private string _frequency;
        public string Frequency
        {
            get => _frequency;
            set
            {
                if (_frequency != value)
                {
                    _frequency = value;
                    OnPropertyChanged(nameof(Frequency));
                }
            }
        }

        private long _messageCount;
        /// <summary>
        /// Also notifies IsMessageCountVisible, because that flag depends on this value.
        /// </summary>
        public long MessageCount
        {
            get => _messageCount;
            set
            {
                if (_messageCount != value)
                {
                    _messageCount = value;
                    OnPropertyChanged(nameof(MessageCount));
                    OnPropertyChanged(nameof(IsMessageCountVisible));
                }
            }
        }

        /// <summary>
        /// True only in debug mode and when the counter is nonzero. The 43FF parser resets the
        /// counter to 0, which hides it.
        /// </summary>
        public bool IsMessageCountVisible => IsDebug && (MessageCount != 0);

        private double _volume;
        public double Volume
        {
            get => _volume;
            set
            {
                if (_volume != value)
                {
                    _volume = value;
                    OnPropertyChanged(nameof(Volume));
                }
            }
        }

        private string _fuel;
        public string Fuel
        {
            get => _fuel;
            set
            {
                if (_fuel != value)
                {
                    _fuel = value;
                    OnPropertyChanged(nameof(Fuel));
                }
            }
        }

        private double _fuelPer;
        public double FuelPer
        {
            get => _fuelPer;
            set
            {
                if (_fuelPer != value)
                {
                    _fuelPer = value;
                    OnPropertyChanged(nameof(FuelPer));
                }
            }
        }

        public double version_number { get; set; }

        private string _version;
        /// <summary>
        /// Also notifies IsVersionVisible, so clearing the version hides its label.
        /// </summary>
        public string Version
        {
            get => _version;
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged(nameof(Version));
                    OnPropertyChanged(nameof(IsVersionVisible));
                }
            }
        }

        /// <summary>
        /// A null or empty version hides the label. The 43FF parser sets "", and the FFFF parser
        /// sets "" whenever flag bit 0 is clear.
        /// </summary>
        public bool IsVersionVisible => !string.IsNullOrEmpty(_version);

        private string _time;
        public string Time
        {
            get => _time;
            set
            {
                if (_time != value)
                {
                    _time = value;
                    OnPropertyChanged(nameof(Time));
                }
            }
        }

        private int _broadcastInterval;
        /// <summary>
        /// Also notifies IsBroadcastIntervalVisible, since that flag is derived from this value.
        /// </summary>
        public int BroadcastInterval
        {
            get => _broadcastInterval;
            set
            {
                if (_broadcastInterval != value)
                {
                    _broadcastInterval = value;
                    OnPropertyChanged(nameof(BroadcastInterval));
                    OnPropertyChanged(nameof(IsBroadcastIntervalVisible));
                }
            }
        }
        /// <summary>
        /// Shown only in debug mode and only when the interval is at least 5. For example, an
        /// interval of 3 stays hidden and 5 is shown.
        /// </summary>
        public bool IsBroadcastIntervalVisible => IsDebug && _broadcastInterval >= 5;

        private int _frequencyInterval;
        public int FrequencyInterval
        {
            get => _frequencyInterval;
            set
            {
                if (_frequencyInterval != value)
                {
                    _frequencyInterval = value;
                    OnPropertyChanged(nameof(FrequencyInterval));
                }
            }
        }

        private int _samplingFrequency;
        public int SamplingFrequency
        {
            get => _samplingFrequency;
            set
            {
                if (_samplingFrequency != value)
                {
                    _samplingFrequency = value;
                    OnPropertyChanged(nameof(SamplingFrequency));
                }
            }
        }

        private bool _restartWork;
        public bool RestartWork
        {
            get => _restartWork;
            set
            {
                if (_restartWork != value)
                {
                    _restartWork = value;
                    OnPropertyChanged(nameof(RestartWork));
                }
            }
        }

        private string _mac = "";
        public string Mac
        {
            get => _mac;
            set
            {
                if (_mac != value)
                {
                    _mac = value;
                    OnPropertyChanged(nameof(Mac));
                }
            }
        }

        private string _pcb_frequency = "";
        public string PCB_Frequency
        {
            get => _pcb_frequency;
            set
            {
                if (_pcb_frequency != value)
                {
                    _pcb_frequency = value;
                    OnPropertyChanged(nameof(PCB_Frequency));
                }
            }
        }

        private string _frequencyEmpty = "-";
        public string FrequencyEmpty
        {
            get => _frequencyEmpty;
            set
            {
                if (_frequencyEmpty != value)
                {
                    _frequencyEmpty = value;
                    OnPropertyChanged(nameof(FrequencyEmpty));
                }
            }
        }

        private string _frequencyFull = "-";
        public string FrequencyFull
        {
            get => _frequencyFull;
            set
            {
                if (_frequencyFull != value)
                {
                    _frequencyFull = value;
                    OnPropertyChanged(nameof(FrequencyFull));
                }
            }
        }

        private string _fuelType = "";
        public string FuelType
        {
            get => _fuelType;
            set
            {
                if (_fuelType != value)
                {
                    _fuelType = value;
                    OnPropertyChanged(nameof(FuelType));
                }
            }
        }

        private byte _outputMode;
        /// <summary>
        /// 0, 1 and 2 select the three FuelType* flags and the unit suffix in the parsers. Any
        /// other value leaves FuelType unchanged.
        /// </summary>
        public byte OutputMode
        {
            get => _outputMode;
            set
            {
                if (_outputMode != value)
                {
                    _outputMode = value;
                    OnPropertyChanged(nameof(OutputMode));
                }
            }
        }

        private bool _fuelTypeScalc;
        public bool FuelTypeScalc
        {
            get => _fuelTypeScalc;
            set
            {
                if (_fuelTypeScalc != value)
                {
                    _fuelTypeScalc = value;
                    OnPropertyChanged(nameof(FuelTypeScalc));
                }
            }
        }

        private bool _fuelTypeLevel;
        public bool FuelTypeLevel
        {
            get => _fuelTypeLevel;
            set
            {
                if (_fuelTypeLevel != value)
                {
                    _fuelTypeLevel = value;
                    OnPropertyChanged(nameof(FuelTypeLevel));
                }
            }
        }

        private string _fuelVolume;
        public string FuelVolume
        {
            get => _fuelVolume;
            set
            {
                if (_fuelVolume != value)
                {
                    _fuelVolume = value;
                    OnPropertyChanged(nameof(FuelVolume));
                }
            }
        }

        private bool _fuelTypeVolume;
        public bool FuelTypeVolume
        {
            get => _fuelTypeVolume;
            set
            {
                if (_fuelTypeVolume != value)
                {
                    _fuelTypeVolume = value;
                    OnPropertyChanged(nameof(FuelTypeVolume));
                }
            }
        }

        private string _rssi;
        public string RSSI
        {
            get => _rssi;
            set
            {
                if (_rssi != value)
                {
                    _rssi = value;
                    OnPropertyChanged(nameof(RSSI));
                }
            }
        }

        /// <summary>
        /// Both visibility flags are computed from BluetoothType, which is an auto-property with no
        /// change event. Bound views therefore see the new value only when they re-read the
        /// property.
        /// </summary>
        public bool BluetoothSensorIsVisible => BluetoothType == BluetoothTypeEnum.BluetoothSensor;

        public bool ConfiguratorIsVisible => BluetoothType == BluetoothTypeEnum.BluetoothConfigurator;

        private string _manufacturer;
        public string Manufacturer
        {
            get => _manufacturer;
            set
            {
                if (_manufacturer != value)
                {
                    _manufacturer = value;
                    OnPropertyChanged(nameof(Manufacturer));
                    OnPropertyChanged(nameof(IsManufacturerVisible));
                }
            }
        }

        /// <summary>
        /// Hidden outside debug mode and whenever Manufacturer is null or empty.
        /// </summary>
        public bool IsManufacturerVisible => IsDebug && !string.IsNullOrEmpty(_manufacturer);
        /// <summary>
        /// GPRS标题栏 计数采样基硬件时间
        /// </summary>
        private int _number;
        public int NumberIndex
        {
            get => _number;
            set
            {
                if (_number != value)
                {
                    _number = value;
                    OnPropertyChanged(nameof(NumberIndex));
                }
            }
        }
        #endregion


        #region 蓝牙广播解析
        /// <summary>
        /// SetData compares these with the hex text of the first two advertisement bytes. A prefix
        /// matches only if MyBluetooth.ByteToHex spells the bytes the same way as these constants.
        /// </summary>
        const string BluetoothFuelSensorPrefix = "43FF";
        const string BluetoothConfiguratorPrefix = "5844";
        const string TelvetiaDominatorPrefix = "FFFF";
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        // Checks if addId in a bytes bit 0 is true
        // ex. 0xAA = 0b10101010 and 0th(last) bit is 0
        const byte BIT_0_VER = 1;
        // 1st bit if Bin(open)
        const byte BIT_1_EMPTY = 2;
        // 2nd bit if Bin(full)
        const byte BIT_2_FULL = 4;

        /// <summary>
        /// Every notifying setter in this class goes through OnPropertyChanged with an explicit
        /// nameof. The [CallerMemberName] default is used only when no name is given.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// A device made this way has no BleDevice. Other and the sensor parsers read BleDevice.Id,
        /// so the exception they would throw is caught and logged by SetData or swallowed by the
        /// FFFF parser.
        /// </summary>
        public BLEDevice()
        {
            DeviceName = "=";
        }

        /// <summary>
        /// A null device leaves BleDevice null and DeviceName at its initial "".
        /// </summary>
        public BLEDevice(IDevice device)
        {
            if (device != null)
            {
                BleDevice = device;
                DeviceName = device.Name;
            }
        }

        /// <summary>
        /// Dispatches one advertisement. A null array throws before the try, because Length is read
        /// outside it. An empty array returns with nothing changed. For one- or two-byte arrays the
        /// prefix cannot match and the default case does nothing, because it needs at least 3
        /// bytes.
        /// </summary>
        public void SetData(byte[] CustomData)
        {
            if (CustomData.Length == 0)
                return;
            try
            {
                // Skip(0).Take(2) yields at most the first two bytes. A single-byte array gives a
                // one-byte prefix that matches no case.
                string manufacturer = MyBluetooth.ByteToHex(CustomData.Skip(0).Take(2).ToArray());
                switch (manufacturer)
                {
                    case BluetoothConfiguratorPrefix:
                        // Needs 2 prefix bytes plus at least 6 payload bytes. Shorter configurator
                        // packets leave Data and Time untouched.
                        if (CustomData.Length < 8)
                        {
                            break;
                        }
                        Data = CustomData.Skip(2).ToArray();
                        // Time is stamped before the parser runs. It changes even when the
                        // parser's own length check later rejects Data.
                        Time = DateTime.Now.ToString(TimeFormat);
                        ConfiguratorPrefix();
                        break;
                    case BluetoothFuelSensorPrefix:
                        // The outer check only guarantees 1 payload byte. FuelSensorPrefix ignores
                        // anything under 15 payload bytes, so a packet of 3 to 16 bytes only
                        // refreshes Data and Time.
                        if (CustomData.Length < 3)
                            break;
                        Data = CustomData.Skip(2).ToArray();
                        Time = DateTime.Now.ToString(TimeFormat);
                        FuelSensorPrefix();
                        break;
                    case TelvetiaDominatorPrefix:
                        // Same as above, except that TelvetiaDominator needs 24 payload bytes, so
                        // the packet must be at least 26 bytes long before any property changes.
                        if (CustomData.Length < 3)
                            break;
                        Data = CustomData.Skip(2).ToArray();
                        Time = DateTime.Now.ToString(TimeFormat);
                        TelvetiaDominator();
                        break;
                    default:
                        // Unknown prefixes with a payload are treated as a generic device. Other
                        // resets the sensor readings and marks the type as Null.
                        if (CustomData.Length >= 3)
                        {
                            Data = CustomData.Skip(2).ToArray();
                            Time = DateTime.Now.ToString(TimeFormat);
                            Other();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a parser is logged by message only. Properties already
                // assigned before the failure keep their new values.
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Clears the sensor readouts of a device that sends an unrecognised prefix, so values left
        /// over from an earlier sensor packet are not shown. MessageCount, Version, Fuel and
        /// FuelPer are not reset here.
        /// </summary>
        void Other()
        {
            SerialNumber = "Name:" + DeviceName;
            FuelId = 0;
            Frequency = "";
            FuelIdHex = "-";
            OutputMode = 0;

            Voltage = "-";
            Temperature = 0;
            Temp = "-℃";

            Volume = 0;
            FuelTypeScalc = OutputMode == 0;
            FuelTypeLevel = OutputMode == 1;
            FuelTypeVolume = OutputMode == 2;
            String id = this.BleDevice.Id.ToString().ToUpper();
            // A 17-character identifier containing a colon is shaped like "AA:BB:CC:DD:EE:FF" and
            // is labelled as a MAC. Any other identifier, such as a GUID, is labelled as a UUID.
            if (id.Length == 17 && id.Contains(":"))
            {
                UUID_MAC = "MAC:" + id;
            }
            else
            {
                UUID_MAC = "UUID:" + id;
            }
            BluetoothType = BluetoothTypeEnum.Null;
        }

        /// <summary>
        /// Renders the whole payload, not only 6 bytes, as dash-separated hex. For example, 6 bytes
        /// give "AA-BB-CC-DD-EE-FF" in Mac and "AABBCCDDEEFF" in MacAddress.
        /// </summary>
        private void ConfiguratorPrefix()
        {
            if (Data.Length >= 6)
            {
                Mac = BitConverter.ToString(Data);
                MacAddress = Mac.Replace("-", "");
                BluetoothType = BluetoothTypeEnum.BluetoothConfigurator;
            }
        }

        private void FuelSensorPrefix()
        {
            if (Data.Length >= 15)
            {
                // Bytes 0–2 form a 24-bit ID, so the value is at most 0xFFFFFF (16777215) and
                // always fits in an int.
                FuelId = Convert.ToInt32(MyBluetooth.ByteToHex(Data.Skip(0).Take(3).ToArray()), 16);
                // Pads the ID to six hex digits and splits it into pairs. For example, 0x12AB34
                // becomes "12AB34", then "12 AB34", then "12 AB 34". The second insert is at index
                // 5 because the first space has already shifted the text.
                FuelIdHex = FuelId.ToString("X6").Insert(2, " ").Insert(5, " ");

                // Bytes 3–4 pack two values into four hex digits. The first digit is the output
                // mode and the remaining three are the voltage in hundredths of a volt.
                string sensorData = MyBluetooth.ByteToHex(Data.Skip(3).Take(2).ToArray());

                OutputMode = Convert.ToByte(sensorData.Substring(0, 1), 16);

                // Example: sensor text "14B0" gives mode 1 and voltage 0x4B0 = 1200, which is
                // shown as "12.00V".
                ushort u_Voltage = Convert.ToUInt16(sensorData.Substring(1), 16);
                Voltage = $"{u_Voltage / 100.0:F2}V";

                byte[] TempBytes = Data.Skip(5).Take(2).ToArray();
                // Bytes 5–6 are read as a signed 16-bit value in units of 0.125 ℃. For example,
                // 0x00C8 = 200 gives 25.00 ℃, and 0xFFF8 = -8 gives -1.00 ℃, because base-16
                // Convert.ToInt16 accepts the two's-complement form.
                Int16 tempCode = Convert.ToInt16(MyBluetooth.ByteToHex(TempBytes), 16);
                Temperature = tempCode * 0.125f;
                Temp = $"{Temperature:F2} ℃";

                // Bytes 7–10 are reversed before they are converted to hex and passed to
                // HexToFloat, so the packet stores them in the opposite order from what HexToFloat
                // reads. The result is rounded to a whole number for display.
                byte[] FreqBytes = Data.Skip(7).Take(4).Reverse().ToArray();
                Frequency = MyBluetooth.HexToFloat(MyBluetooth.ByteToHex(FreqBytes), false).ToString("F0");

                byte[] VolumeBytes = Data.Skip(11).Take(4).Reverse().ToArray();
                // The float is formatted with F0 and then parsed back. Volume therefore always
                // holds a whole number, for example 123.6 becomes 124.
                Volume = double.Parse(MyBluetooth.HexToFloat(MyBluetooth.ByteToHex(VolumeBytes), false).ToString("F0"));

                FuelTypeScalc = OutputMode == 0;
                FuelTypeLevel = OutputMode == 1;
                FuelTypeVolume = OutputMode == 2;

                switch (OutputMode)
                {
                    case 0:
                        FuelType = "";
                        // Only mode 0 sets FuelPer, as a percentage of 5000. For example, Volume
                        // 2500 gives 50, and a zero or negative Volume gives 0. In modes 1 and 2,
                        // FuelPer keeps its previous value.
                        FuelPer = (Volume <= 0) ? 0 : (Volume / 5000 * 100);
                        break;
                    case 1:
                        FuelType = "mm";
                        break;
                    case 2:
                        FuelType = "L";
                        break;
                }
                Fuel = $"{Volume} {FuelType ?? ""}";
                // A MAC that is already known takes precedence over the identifier. A leading
                // "01:" is removed from it before it is shown.
                if (string.IsNullOrEmpty(MacAddress))
                {
                    String id = this.BleDevice.Id.ToString().ToUpper();
                    if (id.Length == 17 && id.Contains(":"))
                    {
                        UUID_MAC = "MAC:" + id;
                    }
                    else
                    {
                        UUID_MAC = "UUID:" + id;
                    }
                }
                else
                {
                    UUID_MAC = $"MAC: {(MacAddress.StartsWith("01:") ? MacAddress.Substring(3) : MacAddress)}";
                }
                Title = $"ID:{FuelId} HEX:{FuelIdHex}";
                GeneralTitle = $"SN:{FuelId}";
                SerialNumber = $"SN:{FuelId}";

                BLEFuelSensor = true;

                BluetoothType = BluetoothTypeEnum.BluetoothSensor;

                // Clears the fields that only the FFFF parser fills, which also hides their
                // debug-only labels.
                Version = "";
                BroadcastInterval = 0;
                MessageCount = 0;
                Manufacturer = "";
            }
        }

        private void TelvetiaDominator()
        {
            // Layout of the 24-byte payload: header 0–4, type 5, ID 6–8, counter 9–12, flags 13,
            // frequency 14–15, manufacturer 16–17, battery version 18–19, sensor value 20–21,
            // temperature 22 and battery 23. Every multi-byte field is read in the order it
            // appears in the packet.
            if (Data.Length >= 24)
            {
                try
                {
                    BLEFuelSensor = true;

                    string header = ConvertFromBytes<string>(Data.Skip(0).Take(5).ToArray(), (string hex) => { return hex; });
                    byte devType = ConvertFromBytes<byte>(Data.Skip(5).Take(1).ToArray(), (string hex) => { return Convert.ToByte(hex, 16); });
                    FuelId = Convert.ToInt32(ConvertFromBytes<string>(Data.Skip(6).Take(3).ToArray(), (string hex) => { return hex; }), 16);
                    FuelIdHex = FuelId.ToString("X6").Insert(2, " ").Insert(5, " ");
                    long counter = ConvertFromBytes<long>(Data.Skip(9).Take(4).ToArray(), (string hex) => { return Convert.ToInt64(hex, 16); });
                    byte flags = ConvertFromBytes<byte>(Data.Skip(13).Take(1).ToArray(), (string hex) => { return Convert.ToByte(hex, 16); });
                    int frequency = ConvertFromBytes<int>(Data.Skip(14).Take(2).ToArray(), (string hex) => { return Convert.ToInt32(hex, 16); });
                    long manufacturer = ConvertFromBytes<long>(Data.Skip(16).Take(2).ToArray(), (string hex) => { return Convert.ToInt64(hex, 16); });
                    long batteryVersion = ConvertFromBytes<long>(Data.Skip(18).Take(2).ToArray(), (string hex) => { return Convert.ToInt64(hex, 16); });
                    long sensorValue = ConvertFromBytes<long>(Data.Skip(20).Take(2).ToArray(), (string hex) => { return Convert.ToInt64(hex, 16); });
                    // The temperature byte is offset by 40. For example, 0x41 = 65 gives 25 ℃ and
                    // 0x00 gives -40 ℃, so the range is -40 to 215.
                    long temperature = ConvertFromBytes<long>(Data.Skip(22).Take(1).ToArray(), (string hex) => { return Convert.ToInt64(hex, 16) - 40; });
                    // Byte 23 is shown directly as a battery percentage in Voltage.
                    long battery = ConvertFromBytes<long>(Data.Skip(23).Take(1).ToArray(), (string hex) => { return Convert.ToInt64(hex, 16); });

                    // When flag bit 0 is set, the fourth and fifth header bytes carry the version
                    // in tenths and the broadcast interval. For example, 0x0C gives version "1.2".
                    // The regex splits the header hex into pairs, and the values are used only if
                    // exactly five pairs come back.
                    if ((flags & BIT_0_VER) != 0)
                    {
                        var hexValues = Regex.Matches(header, "[0-9A-Fa-f]{2}").Cast<Match>().Select(m => m.Value).ToList();

                        if (hexValues.Count == 5)
                        {
                            Version = $"{Convert.ToByte(hexValues[3], 16) / 10.0}";
                            BroadcastInterval = Convert.ToByte(hexValues[4], 16);
                        }
                    }
                    else
                    {
                        Version = "";
                        BroadcastInterval = 0;
                    }
                    Voltage = $"{battery} %";
                    Temperature = temperature;
                    Temp = $"{temperature:F2} ℃";
                    Frequency = frequency.ToString("");
                    // The raw 16-bit sensor value is used as the volume with no scaling, and
                    // OutputMode is forced to 0 below. FuelPer is therefore always computed
                    // against 5000 for this prefix.
                    Volume = sensorValue;
                    Manufacturer = manufacturer.ToString("F0");
                    OutputMode = 0;
                    FuelTypeScalc = OutputMode == 0;
                    FuelTypeLevel = OutputMode == 1;
                    FuelTypeVolume = OutputMode == 2;
                    switch (OutputMode)
                    {
                        case 0:
                            FuelType = "";
                            FuelPer = (Volume <= 0) ? 0 : (Volume / 5000 * 100);
                            break;
                        case 1:
                            FuelType = "mm";
                            break;
                        case 2:
                            FuelType = "L";
                            break;
                    }
                    Fuel = $"{Volume} {FuelType ?? ""}";
                    if (string.IsNullOrEmpty(MacAddress))
                    {
                        String id = this.BleDevice.Id.ToString().ToUpper();
                        if (id.Length == 17 && id.Contains(":"))
                        {
                            UUID_MAC = "MAC:" + id;
                        }
                        else
                        {
                            UUID_MAC = "UUID:" + id;
                        }
                    }
                    else
                    {
                        UUID_MAC = $"MAC: {(MacAddress.StartsWith("01:") ? MacAddress.Substring(3) : MacAddress)}";
                    }
                    Title = $"SN:{FuelId} HEX:{FuelIdHex}";
                    GeneralTitle = $"SN:{FuelId}";
                    SerialNumber = $"SN:{FuelId}";

                    // The 32-bit counter from bytes 9–12 drives MessageCount. Any nonzero counter
                    // makes it visible in debug mode.
                    MessageCount = counter;

                    BLEFuelSensor = true;

                    BluetoothType = BluetoothTypeEnum.BluetoothSensor;
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Turns the bytes into hex text with MyBluetooth.ByteToHex and lets the caller's lambda
        /// parse that text. Each field above chooses its own type and adjustment, for example
        /// subtracting 40.
        /// </summary>
        T ConvertFromBytes<T>(byte[] data, Func<string, T> converter)
        {
            string hexString = MyBluetooth.ByteToHex(data);
            return converter(hexString);
        }

        /// <summary>
        /// Returns the part after the last separator. For example, "a:b:c" with ':' gives "c", and
        /// input without the separator comes back whole. A null input throws when Split is called.
        /// </summary>
        public string GetLastValue(string input, char separator)
        {
            string[] values = input.Split(separator);
            return (values.Length > 0) ? values[values.Length - 1] : "";
        }

        /// <summary>
        /// Returns the part before the first separator. For example, "a:b:c" gives "a", and an
        /// empty input gives "".
        /// </summary>
        public string GetFirstValue(string input, char separator)
        {
            string[] values = input.Split(separator);
            return (values.Length > 0) ? values[0] : "";
        }
        #endregion
    }
}
