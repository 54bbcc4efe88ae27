/*
 * Runs a fuel-sensor display page that talks to a connected Bluetooth LE device. The constructor
 * starts a background polling loop. Each 200 ms pass of that loop drains a shared command queue
 * into the write characteristic, re-queues the sensor's identity and calibration reads every 10
 * seconds or when replies stop arriving, and sends a work-parameter read at most once per second.
 * Replies arrive as notifications, are handed to the UI thread, and are parsed by Notify, which
 * updates the labels, the bar height and the shared sensor view model. Leaving the page goes
 * through the Back button, which cancels the loop, disconnects and pops to the root page.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BT.Class;
using BT.ViewModels;

using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

using Rg.Plugins.Popup.Extensions;

using Syncfusion.XForms.ProgressBar;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BarDisplayPage : ContentPage
    {
        /// <summary>
        /// Shared per-device state: the BLE device handle, the write characteristic, the outgoing
        /// command queue, the auto-command flags, the current page name and the sensor
        /// configuration view model that other pages also read.
        /// </summary>
        private readonly BLEDevice bLEDevice;

        /// <summary>
        /// Static, so one token source is shared by every instance of this page; starting the loop
        /// on a new page cancels the loop of any earlier one.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource;
        private static Task _scanTask;

        /// <summary>
        /// Keeps parsed sensor values and the sent/received counters between the loop and Notify,
        /// so both sides see the same counts.
        /// </summary>
        private SensorDataParser sensorDataParser = new SensorDataParser();
        /// <summary>
        /// The notify characteristic this page is subscribed to, kept so its handler can be
        /// detached before a new discovery pass subscribes again.
        /// </summary>
        private ICharacteristic characteristic_receive;


        /// <summary>
        /// Sets the device as the binding context so XAML bindings read from it, then starts the
        /// polling loop at once, before the page is shown.
        /// </summary>
        public BarDisplayPage(BLEDevice bLEDevice)
        {
            this.bLEDevice = bLEDevice;

            InitializeComponent();
            BindingContext = bLEDevice;

            StartScanTask();
        }

        /// <summary>
        /// Cancels and disposes any previous token source first, so at most one loop started
        /// through this class keeps its token live; the new token is passed both to Task.Run and to
        /// the loop body.
        /// </summary>
        public void StartScanTask()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;

            // Task.Run with an async lambda returns a proxy task that completes when
            // ScanThreadMethod finishes, so StopScanTask waits for the whole loop and not just its
            // first await.
            _scanTask = Task.Run(() => ScanThreadMethod(token), token);
        }
        /// <summary>
        /// Blocks the caller until the loop ends, so it is run off the UI thread from Back_Clicked.
        /// A cancelled loop normally exits its while condition and completes without error; the
        /// filtered catch only covers a task cancelled before it started, and any other failure is
        /// rethrown.
        /// </summary>
        public void StopScanTask()
        {
            _cancellationTokenSource?.Cancel();

            try
            {
                _scanTask?.Wait();
                Console.WriteLine("Task was cancelled.");
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
                Console.WriteLine("Task was cancelled. Error");
            }
        }


        /// <summary>
        /// The polling loop. It checks the token once per pass, so after cancellation it can still
        /// finish a queued write or the 200 ms delay before it stops. Exceptions in a pass are
        /// logged and the loop continues.
        /// </summary>
        private async Task ScanThreadMethod(CancellationToken token)
        {
            // The loop itself is controlled by the token; this flag is only reset here so other
            // code sees the device as scanning again.
            bLEDevice.StopScanThread = false;

            Color grayColor = (Color)Application.Current.Resources["Gray-400"];

            // MinValue marks that no work-parameter read has been sent yet, which forces the first
            // one on the first pass.
            DateTime scanTime = DateTime.MinValue;
            // Starting at MinValue makes the 10 second check true on the first connected pass, so
            // the identity and calibration reads are queued immediately.
            DateTime readDaseDataTime = DateTime.MinValue;

            SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();
            // Characteristic discovery happens once, before the loop; if it finds no write
            // characteristic, later passes never send and only report Bluetooth loss.
            if (bLEDevice.Characteristic == null)
            {
                await InitializeCharacteristic(bLEDevice.BleDevice);
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Branches on the page Title set in OnAppearing.
                    switch (bLEDevice.CurrentPageName)
                    {
                        case "Calibration":
                            // The Calibration case builds a write-net-address packet and logs its
                            // hex form each pass.
                            byte[] writeNetAddrPacket = sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.WriteNetAddr, new byte[] { 0xAA, 0xBB }, 255);
                            Console.WriteLine("Write Net Address Request: " + BitConverter.ToString(writeNetAddrPacket));
                            break;

                        case "EmptyAndFull":

                            break;
                    }

                    //Mark whether to automatically send commands
                    if (!bLEDevice.StopAutoCommand)
                    {
                        // Sending needs both a live connection and the write characteristic found
                        // in discovery; otherwise the else branch only updates the disconnected
                        // state.
                        if (bLEDevice.BleDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected && bLEDevice.Characteristic != null)
                        {
                            // Checked first so the view model's property is assigned only on a
                            // change from false.
                            if (!bLEDevice.SensorConfigViewModel.BluetoothIsConnected)
                            {
                                bLEDevice.SensorConfigViewModel.BluetoothIsConnected = true;
                            }

                            // Re-reads the base configuration either when replies have stopped
                            // after at least one work-parameter read was sent, or when 10 seconds
                            // have passed. At 200 ms per pass, missing replies can trigger a
                            // re-read every pass until ResetTimes clears the flag.
                            if ((scanTime != DateTime.MinValue && sensorDataParser.workParameters.IsNoReceiveData) || readDaseDataTime.AddSeconds(10) < DateTime.Now)
                            {
                                readDaseDataTime = DateTime.Now;

                                //Determine whether the sensor has been disconnected
                                if (sensorDataParser.workParameters.IsNoReceiveData)
                                {
                                    // Replies have stopped, so the counters are reset, the
                                    // last-read time is cleared and the sensor is marked offline;
                                    // the label change is dispatched because this code runs on a
                                    // worker thread.
                                    sensorDataParser.workParameters.ResetTimes();
                                    bLEDevice.SensorConfigViewModel.LastReadSensorTime = DateTime.MinValue;
                                    bLEDevice.SensorConfigViewModel.SensorIsConnected = false;

                                    //When the APP sends a command, it cannot receive relevant information.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        BluetoothStatusLabel.Text = "Sensor has been disconnected";
                                        BluetoothStatusLabel.TextColor = Color.Red;
                                        BluetoothStatusLabel.FontAttributes = FontAttributes.Bold;
                                    });
                                }

                                //Cyclically read sensor configuration
                                AddCommandReadSensorBaseConfig();
                            }

                            // Drains everything queued by button handlers, Notify and
                            // AddCommandReadSensorBaseConfig before this pass's work-parameter
                            // read, so user commands are not starved by polling.
                            while (bLEDevice.CommandQueueCache.Count > 0)
                            {
                                byte[] dequeuedItem = bLEDevice.CommandQueueCache.Dequeue();
                                // An empty packet or a lost connection drops the dequeued item
                                // without sending it, so commands queued while disconnected are
                                // discarded.
                                if (dequeuedItem.Length >= 1 && bLEDevice.BleDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected && bLEDevice.Characteristic != null)
                                {
                                    await bLEDevice.Characteristic.WriteAsync(dequeuedItem);
                                    // Spaces consecutive writes by 150 ms; a full base-config
                                    // batch of five packets therefore takes about 750 ms.
                                    await Task.Delay(150);

                                    Console.WriteLine("Send Command Hex: " + BitConverter.ToString(dequeuedItem).Replace("-", ""));
                                }
                            }

                            // Throttles the work-parameter read to once a second, even though the
                            // loop itself passes every 200 ms.
                            if (scanTime == DateTime.MinValue || scanTime.AddMilliseconds(1000) < DateTime.Now)
                            {
                                scanTime = DateTime.Now;

                                //Cyclically send frequency commands
                                byte[] readWorkParamPacket = sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.ReadWorkParam, null, 255);
                                // Writes directly, without the queue. A failed write on a dropped
                                // link throws into the catch below, so the state check after it
                                // runs only when the write returned.
                                await bLEDevice.Characteristic.WriteAsync(readWorkParamPacket);

                                // Counts requests, compared against ReceiveDataTimes incremented
                                // in Notify, so workParameters can tell when replies stop.
                                sensorDataParser.workParameters.SendCommandTimes++;

                                if (bLEDevice.BleDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected)
                                {
                                    bLEDevice.SensorConfigViewModel.LastReadSensorTime = DateTime.MinValue;
                                    bLEDevice.SensorConfigViewModel.BluetoothIsConnected = false;

                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        BluetoothStatusLabel.Text = "Bluetooth has been disconnected";
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Only a real loss of connection is reported; a connected device with
                            // no write characteristic leaves the status unchanged.
                            if (bLEDevice.BleDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected)
                            {
                                bLEDevice.SensorConfigViewModel.LastReadSensorTime = DateTime.MinValue;
                                bLEDevice.SensorConfigViewModel.BluetoothIsConnected = false;

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    BluetoothStatusLabel.Text = "Bluetooth has been disconnected";
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a pass is logged and the loop keeps running.
                    Console.WriteLine(ex.Message);
                }

                // This delay does not observe the token, so cancellation can take up to 200 ms
                // more to be noticed.
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Initialize the Bluetooth signal lead
        /// </summary>
        public async Task InitializeCharacteristic(IDevice connectedDevice)
        {
            // A null device leaves both characteristics unset.
            if (connectedDevice == null)
            {
                Console.WriteLine("Connected device is null.");
                return;
            }

            try
            {
                //Get Bluetooth services
                var services = await connectedDevice.GetServicesAsync();
                // Returning here keeps any earlier subscription in place.
                if (services == null || services.Count == 0)
                {
                    Console.WriteLine("No services found.");
                    return;
                }

                //Release previous events
                if (characteristic_receive != null)
                {
                    //Release current events
                    characteristic_receive.ValueUpdated -= NotifyCharachrer_ValueUpdated;
                    // Detaching before rediscovery keeps a repeat call from firing Notify twice
                    // for each update.
                    characteristic_receive = null;
                }

                //Look for  FFE1
                foreach (var service in services)
                {

                    var characteristics = await service.GetCharacteristicsAsync();
                    if (characteristics == null || characteristics.Count == 0)
                    {
                        Console.WriteLine("No characteristics found.");
                        continue;
                    }

                    foreach (var characteristic in characteristics)
                    {

                        // GetFirstValue is applied to the upper-cased UUID with '-' as separator,
                        // and the result is searched for FFE1 and FFE2, so matching does not
                        // depend on letter case.
                        var formattedUuidKeyword = bLEDevice.GetFirstValue(characteristic.Id.ToString().ToUpper(), '-');

                        Console.WriteLine($"Event: {characteristic.Properties}; {formattedUuidKeyword}");

                        //FFE1
                        if (formattedUuidKeyword.Contains("FFE1") && characteristic.Properties.HasFlag(Plugin.BLE.Abstractions.CharacteristicPropertyType.Notify))
                        {
                            // Every service is scanned, so if several characteristics match, the
                            // last one found is kept in this field.
                            characteristic_receive = await service.GetCharacteristicAsync(characteristic.Id);
                            if (characteristic_receive != null)
                            {
                                //notify
                                characteristic_receive.ValueUpdated += NotifyCharachrer_ValueUpdated;
                                await characteristic_receive.StartUpdatesAsync();
                            }
                        }

                        //FFE2
                        if (formattedUuidKeyword.Contains("FFE2") && characteristic.CanWrite)
                        {
                            // The write characteristic is stored on the shared device so the loop
                            // and other pages use the same one; the last match over all services
                            // wins.
                            bLEDevice.Characteristic = characteristic;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in InitializeCharacteristic: " + ex.Message);
            }
        }

        /// <summary>
        /// Raised on a Bluetooth thread. The value array is taken here and parsing is posted to the
        /// UI thread, because Notify writes labels directly.
        /// </summary>
        private void NotifyCharachrer_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            try
            {
                byte[] bytes = e.Characteristic.Value;
                Device.BeginInvokeOnMainThread(() =>
                {
                    Notify(bytes);
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in NotifyCharachrer_ValueUpdated: " + ex.Message);
            }
        }

        /// <summary>
        /// Notify Data Receive
        /// </summary>
        private async void Notify(byte[] sampleResponse)
        {
            // A fresh handler is created per packet, so parsing here depends only on the received
            // bytes.
            SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();

            SensorProtocolHandler.ResponsePacket response = sensorProtocolHandler.ParseResponsePacket(sampleResponse);
            // Any valid reply, of whatever event type, marks the sensor as connected; null or
            // invalid packets are ignored without changing the status.
            if (response != null && response.IsValid)
            {
                BluetoothStatusLabel.Text = "Sensor connected successfully";
                BluetoothStatusLabel.TextColor = Color.White;
                BluetoothStatusLabel.FontAttributes = FontAttributes.Bold;

                bLEDevice.SensorConfigViewModel.SensorIsConnected = true;
            }
            else
            {
                return;
            }

            // Each case matches one request type queued or sent elsewhere in this page; event
            // types not listed are accepted and dropped.
            switch (response.EventType)
            {
                case SensorProtocolHandler.EventType.ReadWorkParam:
                    {
                        // Counted before parsing, so a reply that fails to parse still counts as
                        // received for the disconnect check.
                        sensorDataParser.workParameters.ReceiveDataTimes++;
                        bool isParseSucc = sensorDataParser.ParseEvent0x23Data(response.Data);
                        if (isParseSucc)
                        {
                            // The labels change only when ParseEvent0x23Data reports success, so a
                            // bad payload leaves the last good values shown.
                            EmptyLabel.Text = $"{sensorDataParser.workParameters.EmptyFrequency}Hz";
                            FullLabel.Text = $"{sensorDataParser.workParameters.FullFrequency}Hz";
                            percentageLabel.Text = $"{sensorDataParser.workParameters.FuelPercent}%";
                            // LinearConvert gets the fuel percent with the ranges 0–100 and 0–337,
                            // and its result becomes the filled bar's height request.
                            percentageHeight.HeightRequest = sensorDataParser.workParameters.LinearConvert(sensorDataParser.workParameters.FuelPercent, 0, 100, 0, 337);
                            FrequencyLabel.Text = $"{DateTime.Now:HH:mm:ss}:{sensorDataParser.workParameters.CurrentFrequency}Hz";
                        }
                    }
                    break;

                case SensorProtocolHandler.EventType.ReadFirmwareVer:
                    {
                        //Firmware Version
                        sensorDataParser.workParameters.FirmwareVersion = System.Text.Encoding.ASCII.GetString(response.Data);

                        // The firmware text is the whole payload decoded as ASCII.
                        FirmwareVersionLabel.Text = $"Firmware Version:{sensorDataParser.workParameters.FirmwareVersion}";
                        bLEDevice.SensorConfigViewModel.FirmwareVersion = sensorDataParser.workParameters.FirmwareVersion;
                    }
                    break;

                // The serial number takes the first four payload bytes in reverse order, passes
                // them through MyBluetooth.ByteToHex and parses the result as base 16. A payload
                // shorter than four bytes yields fewer bytes and a shorter string.
                case SensorProtocolHandler.EventType.ReadId:
                    {
                        //SN
                        sensorDataParser.workParameters.SerialNumber = Convert.ToUInt64(MyBluetooth.ByteToHex(response.Data.Take(4).Reverse().ToArray()), 16);
                        SNLabel.Text = $"SN:AG-{sensorDataParser.workParameters.SerialNumber}";

                        bLEDevice.SensorConfigViewModel.SN = $"AG-{sensorDataParser.workParameters.SerialNumber}";
                    }
                    break;

                // The PCB version is stored only in workParameters here; the ReadAllConfig case
                // copies it to the view model.
                case SensorProtocolHandler.EventType.ReadPcbVer:
                    {
                        //PCB Version
                        sensorDataParser.workParameters.PCSVersion = System.Text.Encoding.ASCII.GetString(response.Data);
                    }
                    break;

                case SensorProtocolHandler.EventType.ReadAllConfig:
                    {
                        // The view model is updated only when ParseEvent0x05Data succeeds. It also
                        // pulls in the serial number, firmware and PCB values stored by the
                        // separate replies above, so their replies must arrive first for those
                        // fields to be current.
                        if (sensorDataParser.ParseEvent0x05Data(response.Data))
                        {
                            var sensorConfig = bLEDevice.SensorConfigViewModel;
                            // Values 0 to 3 each set one unit flag to true; other flags are not
                            // cleared here, and any other value sets none.
                            if (sensorDataParser.workParameters.fuel_unit == 0)
                            {
                                sensorConfig.FuelUnits = true;
                            }
                            else if (sensorDataParser.workParameters.fuel_unit == 1)
                            {
                                sensorConfig.FuelVolume = true;
                            }
                            else if (sensorDataParser.workParameters.fuel_unit == 2)
                            {
                                sensorConfig.FuelLevel = true;
                            }
                            else if (sensorDataParser.workParameters.fuel_unit == 3)
                            {
                                sensorConfig.FuelVolumePercentage = true;
                            }

                            //SN
                            sensorConfig.SN = $"AG-{sensorDataParser.workParameters.SerialNumber}";

                            //Firmware Version
                            sensorConfig.FirmwareVersion = sensorDataParser.workParameters.FirmwareVersion;

                            //PCB_Version
                            sensorConfig.PCSVersion = sensorDataParser.workParameters.PCSVersion;

                            //Address
                            sensorConfig.Address = response.Address;

                            //filter_time
                            sensorConfig.FilterTime = sensorDataParser.workParameters.filter_time;

                            //output_type
                            sensorConfig.OutputType = sensorDataParser.workParameters.OutputType;


                            //LevelMax
                            if (sensorDataParser.workParameters.MaxOutputVoltage > 0 && sensorDataParser.workParameters.MaxOutputVoltage / 1000 >= 1)
                            {
                                // Updated only when the voltage divided by 1000 is at least 1, so
                                // 5000 gives 5 while 800 leaves LevelMax unchanged.
                                sensorConfig.LevelMax = (short)(sensorDataParser.workParameters.MaxOutputVoltage / 1000);
                            }

                            //LevelMin
                            if (sensorDataParser.workParameters.MinOutputVoltage > 0 && sensorDataParser.workParameters.MinOutputVoltage / 1000 <= 9)
                            {
                                // Updated only for a positive voltage whose value divided by 1000
                                // is at most 9; 3000 gives 3, and 0 leaves LevelMin unchanged.
                                sensorConfig.LevelMin = (short)(sensorDataParser.workParameters.MinOutputVoltage / 1000);
                            }


                            //Height
                            sensorConfig.Height = sensorDataParser.workParameters.MaxValueFuelHeight;

                            //MaxOutputFrequency
                            sensorConfig.MaxOutputFrequency = sensorDataParser.workParameters.MaxOutputFrequency;

                            //MinOutputFrequency
                            sensorConfig.MinOutputFrequency = sensorDataParser.workParameters.MinOutputFrequency;

                            //AutoSetFull
                            sensorConfig.AutoSetFull = sensorDataParser.workParameters.AutoSetFull;

                            //AutocalibMode
                            sensorConfig.AutocalibMode = sensorDataParser.workParameters.AutocalibMode;

                            //SensorType
                            if (sensorDataParser.workParameters.SensorType == 1)
                            {
                                // Codes 1 to 4 map to type names; any other code leaves the
                                // previous SensorType in place.
                                sensorConfig.SensorType = "AG-AF";
                            }
                            if (sensorDataParser.workParameters.SensorType == 2)
                            {
                                sensorConfig.SensorType = "AG-RS232";
                            }
                            if (sensorDataParser.workParameters.SensorType == 3)
                            {
                                sensorConfig.SensorType = "AG-RS485";
                            }
                            if (sensorDataParser.workParameters.SensorType == 4)
                            {
                                sensorConfig.SensorType = "AG-MA";
                            }

                            //LastReadSensorTime
                            sensorConfig.LastReadSensorTime = DateTime.Now;
                        }

                    }
                    break;

                case SensorProtocolHandler.EventType.WriteOutputSignal:
                    {
                        // In this page, only the WriteOutputSignal reply passes true, so only a
                        // saved output change also requests the full configuration that refreshes
                        // the view model.
                        AddCommandReadSensorBaseConfig(true);
                        // The first payload byte being 0x00 is treated as success; an empty
                        // payload counts as failure.
                        if (response.Data.Length > 0 && response.Data[0] == 0x00)
                        {
                            await DisplayAlert("Success", "Settings saved successfully!.", "OK");
                        }
                        else
                        {
                            await DisplayAlert("Failure", "Settings failed", "OK");
                        }
                    }
                    break;
                case SensorProtocolHandler.EventType.WriteMaximum:
                    {
                        // Re-queues the base reads so the full and empty frequency labels refresh
                        // after calibration.
                        AddCommandReadSensorBaseConfig();
                        if (response.Data.Length > 0 && response.Data[0] == 0x00)
                        {
                            await DisplayAlert("Success", "Full calibration successful. Max threshold updated.", "OK");
                        }
                        else
                        {
                            await DisplayAlert("Failure", "Full calibration failed", "OK");
                        }
                    }
                    break;

                case SensorProtocolHandler.EventType.WriteMinimum:
                    {
                        AddCommandReadSensorBaseConfig();
                        if (response.Data.Length > 0 && response.Data[0] == 0x00)
                        {
                            await DisplayAlert("Success", "Empty calibration successful. Sensor baseline recorded.", "OK");
                        }
                        else
                        {
                            await DisplayAlert("Failure", "Empty calibration failed", "OK");
                        }
                    }
                    break;

                // The full and empty query replies are not parsed here; they redisplay the
                // frequencies already held in workParameters.
                case SensorProtocolHandler.EventType.QueryFullValue:
                    {
                        FullLabel.Text = $"{sensorDataParser.workParameters.FullFrequency}Hz";
                    }
                    break;

                case SensorProtocolHandler.EventType.QueryEmptyValue:
                    {
                        EmptyLabel.Text = $"{sensorDataParser.workParameters.EmptyFrequency}Hz";
                    }
                    break;
            }
        }

        /// <summary>
        /// Disconnect from sensor device
        /// </summary>
        public async void DisconnectBluetoothSensor()
        {
            // The disconnect is attempted only while connected, but the page pops to root in
            // either case.
            if (bLEDevice != null && bLEDevice.BleDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                await Plugin.BLE.CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(bLEDevice.BleDevice);
            }
            // Navigation is posted to the UI thread, since this method can be called after awaits
            // off that thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PopToRootAsync();
            });
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so the page can only be left through
        /// Back_Clicked, which stops the loop and disconnects.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        #region 3. Function

        /// <summary>
        /// Queues five reads (ID, PCB version, firmware version, full value, empty value), plus the
        /// full configuration when asked. The loop sends them on its next pass, 150 ms apart.
        /// </summary>
        private void AddCommandReadSensorBaseConfig(bool isReadAllConfig = false)
        {
            SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();

            //Sensor Id
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.ReadId, null, 255));

            //Sensor PCB Version
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.ReadPcbVer, null, 255));

            //Sensor Firmware Version
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.ReadFirmwareVer, null, 255));

            //QueryFullValue
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.QueryFullValue, null, 255));

            //QueryEmptyValue
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.QueryEmptyValue, null, 255));

            if (isReadAllConfig)
            {
                bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.ReadAllConfig, null, 255));
            }
        }

        /// <summary>
        /// Monitor page display times
        /// </summary>
        protected override void OnAppearing()
        {
            try
            {
                // Lets the loop resume automatic sending when the page returns to view and tells
                // it which page is showing through the Title.
                bLEDevice.StopAutoCommand = false;
                bLEDevice.CurrentPageName = Title;
            }
            catch
            {

            }
        }
        #endregion

        #region 4. Event

        /// <summary>
        /// The button is disabled while the dialog and shutdown run, so repeated taps cannot start
        /// a second disconnect.
        /// </summary>
        private async void Back_Clicked(object sender, EventArgs e)
        {
            Button btnBack = (Button)sender;
            btnBack.IsEnabled = false;

            try
            {
                bool answer = await DisplayAlert("Disconnect", $"Do you want to disconnect {bLEDevice.DeviceName} and go back ?", "Disconnect", "No");

                if (answer)
                {
                    // StopScanTask blocks until the loop finishes, so it is wrapped in Task.Run to
                    // keep the UI thread free during the wait.
                    bLEDevice.StopScanThread = true;
                    await Task.Run(StopScanTask);

                    // Not awaited, since the method is async void; navigation happens once the
                    // disconnect completes.
                    DisconnectBluetoothSensor();
                }
            }
            finally
            {
                // Re-enabled even when the user declines or the shutdown throws.
                btnBack.IsEnabled = true;
            }
        }

        /// <summary>
        /// Empty
        /// </summary>
        private void Empty_Clicked(object sender, EventArgs e)
        {
            SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();

            // Queued and not written directly, so the loop sends it with its spacing; the
            // WriteMinimum reply then shows the result dialog and queues a re-read.
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.WriteMinimum, null, 255));
        }

        /// <summary>
        /// Full
        /// </summary>

        private void Full_Clicked(object sender, EventArgs e)
        {
            SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();

            // Queued like the empty command; the WriteMaximum reply reports success or failure and
            // queues the base reads.
            bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(BT.Class.SensorProtocolHandler.EventType.WriteMaximum, null, 255));
        }

        #endregion
    }
}
