/*
 * Runs the page that scans for Bluetooth LE advertisements, lists matching devices, connects to
 * one when its row is tapped and exports logged sensor readings to an Excel file. A scan loop and
 * a polling loop run together on pool threads and share the stop flag, the per-round cancellation
 * source and the last-discovery timestamp, while every list change is marshalled to the main
 * thread. Sensor advertisements pass through two queues: a check stage compares each record with
 * ranges and with the last stored record for the same id, and an upload stage sends the records it
 * forwards and colours the row by the reply. OnAppearing starts the scan loop and both queue
 * loops, and OnDisappearing stops them and blocks until they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.IO;
using ClosedXML.Excel;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using MvvmCross;
using Color = Xamarin.Forms.Color;
using Application = Xamarin.Forms.Application;
using BT.View;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using BT.Class;
using BT.ViewModels;
using System.Net.Http;
using Syncfusion.XForms.ProgressBar;
using Newtonsoft.Json.Linq;
using Syncfusion.SfNumericTextBox.XForms;
using Syncfusion.Licensing;
using System.Collections;

namespace BT
{
    [Xamarin.Forms.Xaml.XamlFilePath("MainPage.xaml")]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Holds the Task.Run that executes ScanThreadMethod.
        /// </summary>
        private Task ScanThreadTask;
        /// <summary>
        /// Read by the scan loop and DevicesTimeout; setting it to true ends both after their
        /// current pass.
        /// </summary>
        private bool stopScanThread = false;
        /// <summary>
        /// True while ScanThreadMethod runs, including its shutdown; StartScanScanThreadTask uses
        /// it to avoid a second loop and StopScanThreadTask waits on it.
        /// </summary>
        private bool ScaningThreadTask = false;
        private BLEDevice selectedDevice;

        BluetoothViewModel viewModel;
        /// <summary>
        /// Guards against starting a new scan round while one started here is still in progress;
        /// reset in the round's finally block.
        /// </summary>
        private bool isScanning;
        /// <summary>
        /// Toggled by Debug_Clicked; when false DebugMessage blanks the label and nothing
        /// accumulates, and sensor records are not logged for export.
        /// </summary>
        private bool debug = false;
        /// <summary>
        /// Each entry is one comma-separated line of time, temperature, frequency, voltage, raw hex
        /// and fuel id; ExportExcel splits it back into these six fields, so no field may contain a
        /// comma.
        /// </summary>
        private List<string> bLEDevices = new List<string>();

        /// <summary>
        /// Milliseconds; used both as the adapter's scan timeout and as the cancel delay of each
        /// round's token source.
        /// </summary>
        private int scanTime = 7000;

        private BLEDevice oneBleDevice = new BLEDevice();
        private StringBuilder _debugBuilder = new StringBuilder();
        private bool _autoScroll = true;

        private bool isWriteLine = false;

        private WebServiceViewModel _webServiceViewModel;
        /// <summary>
        /// Filled by QueueDeviceForUpload on the main thread and drained by ProcessDeviceQueue on a
        /// pool thread, so every access locks the queue itself.
        /// </summary>
        private Queue<AG_BFLS_Data> _uploadQueue = new Queue<AG_BFLS_Data>();
        /// <summary>
        /// Records that passed the check stage, waiting for WriteDeviceToDB; locked the same way as
        /// the upload queue.
        /// </summary>
        private Queue<AG_BFLS_Data> _blue_datas = new Queue<AG_BFLS_Data>();
        /// <summary>
        /// Created in OnAppearing for ProcessDeviceQueue and cancelled in StopProcessing.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Same lifecycle as the source above, but for WriteDeviceToDB.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource_WriteData;


        private Task _processingTask;
        private Task _processingTask_WriteData;

        /// <summary>
        /// Keyed by bleId; holds the first record seen for an id and afterwards the last record
        /// that the check flagged.
        /// </summary>
        private BleBuffer BLE_Buffer = new BleBuffer();
        /// <summary>
        /// -100 marks "no reference temperature yet"; CheckBleDataIsError sets and moves it, and it
        /// is shared by all devices.
        /// </summary>
        private double current_temp { get; set; } = -100;

        private bool ascending = true;

        /// <summary>
        /// While false QueueDeviceForUpload discards every record, so neither queue loop receives
        /// any work.
        /// </summary>
        private bool begin_save_check_ble_data = false;

        public MainPage()
        {
            InitializeComponent();
            viewModel = new BluetoothViewModel();

            // The list view shows the view model's collection directly, so AddDevice and the clear
            // and remove calls update the list on screen.
            sfListView.ItemsSource = viewModel.DeviceList;

            _webServiceViewModel = new WebServiceViewModel();
            // The page binds to a separate empty device object, not to the list's view model.
            BindingContext = oneBleDevice;

            initiDebug();
        }

        private async Task ScanThreadMethod()
        {
            ScaningThreadTask = true;

            var adapter = CrossBluetoothLE.Current.Adapter;

            // Removing before adding keeps one subscription when the loop is restarted after a
            // connect or export.
            adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            adapter.DeviceDiscovered += Adapter_DeviceDiscovered;

             

            // Cancels the source left over from a previous run before each round makes its own.
            _cts.Cancel();

            // Started without awaiting so it polls alongside the scan rounds; awaited only after
            // the loop exits.
            var timeoutTask = DevicesTimeout();  

            // Each pass is one scan round that ends when the round's token is cancelled.
            while (!stopScanThread)
            {
                try
                {
                    if (isScanning || adapter.IsScanning)
                    {
                        DebugMessage("Scan already in progress, skipping.");
                        continue;
                    }
                     
                    isScanning = true;
                    // A fresh source per round, since a cancelled one cannot be reused; it is
                    // cancelled after scanTime, by DevicesTimeout's three-second rule, or by
                    // StopScanThreadTask.
                    _cts = new CancellationTokenSource();
                    _cts.CancelAfter(TimeSpan.FromMilliseconds(scanTime));

                    adapter.ScanTimeout = scanTime;
                    adapter.ScanMode = ScanMode.LowLatency;
                    DebugMessage("Starting Bluetooth scan...");

                    // allowDuplicatesKey set to true makes repeated advertisements from the same
                    // device reach Adapter_DeviceDiscovered, which keeps readings and FoundBleTime
                    // fresh.
                    await adapter.StartScanningForDevicesAsync(allowDuplicatesKey: true, cancellationToken: _cts.Token);

                    // Delay with an infinite timeout returns only through cancellation, so the
                    // round always leaves through the OperationCanceledException handler below.
                    await Task.Delay(Timeout.Infinite, _cts.Token);

                    DebugMessage("End Bluetooth scan...");
                }
                catch (OperationCanceledException)
                {
                    DebugMessage("scan timeout.");
                }
                catch (Exception ex)
                {
                    DebugMessage($"Error bluetooth scan: {ex.Message}");
                }
                finally
                {
                    // Cleared in every outcome so the next pass can start a round.
                    isScanning = false;
                }
                await Task.Delay(5);
            }
            // Stops the adapter, unsubscribes, then waits for DevicesTimeout; the running flag is
            // cleared last, so a waiting StopScanThreadTask returns only after both loops have
            // ended.
            await StopScanning();

            adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;

            await timeoutTask;

            ScaningThreadTask = false;
        }

        /// <summary>
        /// Calls StopScanningForDevicesAsync only when the adapter reports that it is scanning.
        /// </summary>
        private async Task StopScanning()
        {
            var adapter = CrossBluetoothLE.Current.Adapter;
            if (adapter.IsScanning)
            {
                await adapter.StopScanningForDevicesAsync();
            }
        }
     
        private DateTime lastScanTime = DateTime.MinValue;
        /// <summary>
        /// Despite its name, records when DevicesTimeout last ran its once-per-second list refresh.
        /// </summary>
        private DateTime lastDeviceFoundTime = DateTime.MinValue;
        /// <summary>
        /// Set on every discovery; DateTime.MinValue means no discovery is waiting for the
        /// three-second check.
        /// </summary>
        private DateTime FoundBleTime = DateTime.MinValue;
        /// <summary>
        /// Shared by ScanThreadMethod, DevicesTimeout and StopScanThreadTask; cancelling it ends
        /// the current scan round.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Polls every 100 ms until the stop flag is set, ending scan rounds after a quiet spell
        /// and pruning stale devices once a second.
        /// </summary>
        private async Task DevicesTimeout()
        {
            try
            {
                // Each start of the scan thread begins with an empty list and the loading view
                // shown.
                Device.BeginInvokeOnMainThread(() =>
                {
                    viewModel.ClearBlueDevices();
                    LoadingView.IsVisible = true;
                    SetTitle(viewModel.Count);
                });
                while (!stopScanThread)
                {
                    DateTime now_time = DateTime.Now;
                    try
                    {

                        if (FoundBleTime != DateTime.MinValue)
                        {
                            // Example: last discovery at 10:00:00 and a poll at 10:00:03.05 gives
                            // 3.05 s, so the round is cancelled and the timestamp reset, and the
                            // scan loop starts a new round.
                            if ((now_time - FoundBleTime).TotalSeconds >= 3)
                            {
                                FoundBleTime = DateTime.MinValue;
                                _cts?.Cancel();
                                DebugMessage($"scan timeout 3 seconds.");

                            }
                        }
                        // The first pass, while the field is still MinValue, refreshes at once;
                        // after that at most once per second.
                        if (lastDeviceFoundTime == DateTime.MinValue || (now_time - lastDeviceFoundTime).TotalSeconds >= 1)
                        {
                            lastDeviceFoundTime = now_time;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // Removes devices not heard within the 600 passed here; the title
                                // is rewritten only when this reports a removal.
                                if (viewModel.SearchTimeOutDevicesRemove(600))
                                {
                                    SetTitle(viewModel.Count);
                                }

                                LoadingView.IsVisible = viewModel.Count == 0;

                                // The sort buttons are shown only when there are at least two
                                // devices to order.
                                if (viewModel.Count > 1)
                                {
                                    SortDevicesByFrequencyBtn.IsVisible = true;
                                    SortDevicesBySerialNumberBtn.IsVisible = true;
                                }
                                else
                                {
                                    if (SortDevicesBySerialNumberBtn.IsVisible)
                                    {
                                        SortDevicesBySerialNumberBtn.IsVisible = false;
                                    }
                                    if (SortDevicesByFrequencyBtn.IsVisible)
                                    {
                                        SortDevicesByFrequencyBtn.IsVisible = false;
                                    }
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugMessage($"devices timeout error 1 : {ex.Message}");
                    }
                    await Task.Delay(100);
                }
            }
            catch (Exception ex)
            {
                DebugMessage($"devices timeout error 2 : {ex.Message}");
            }
        }
        /// <summary>
        /// Raised by the adapter, possibly off the main thread, so list lookups and changes are
        /// marshalled to the main thread.
        /// </summary>
        private void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            string currentDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            FoundBleTime = DateTime.Now;

            try
            {
                var device = e.Device;
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {

                        // Ids are compared as strings; a known device has its data refreshed in
                        // place rather than being added again.
                        var existingDevice = viewModel.DeviceList.FirstOrDefault(d => d.BleDevice.Id.ToString() == device.Id.ToString());
                        if (existingDevice != null)
                        {
                            UpdateDeviceData(existingDevice, device);
                        }
                        else
                        {
                            var newDevice = new BLEDevice(device);
                            UpdateDeviceData(newDevice, device);

                            // Only devices still typed after record processing and the name filter
                            // are added; NumberIndex is the count after adding, so the first
                            // device gets 1.
                            if (newDevice.BluetoothType != BluetoothTypeEnum.Null)
                            {
                                viewModel.AddDevice(newDevice);
                                SetTitle(viewModel.Count);
                                newDevice.NumberIndex = viewModel.Count;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugMessage($"{currentDate}>>Device discovery error: {ex.Message}");
                    }
                });
                FoundBleTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                DebugMessage($"{currentDate} >> Device discovery error: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes every advertisement record first, because a record can set the type to Null
        /// before the type switch below runs.
        /// </summary>
        private void UpdateDeviceData(BLEDevice device, IDevice newDevice)
        {
            foreach (var record in newDevice.AdvertisementRecords)
            {
                ProcessAdvertisementRecord(device, record);
            }

            device.RSSI = GetSignalQualityDescription(newDevice.Rssi);

            switch (device.BluetoothType)
            {
                case BluetoothTypeEnum.BluetoothConfigurator:
                    string NewDeviceID = newDevice.Id.ToString();
                    // Example: an id string ending in "a1b2c3d4e5f6" gives those last 12
                    // characters; shorter ids are used whole.
                    string newId = NewDeviceID.Length >= 12 ? NewDeviceID.Substring(NewDeviceID.Length - 12) : NewDeviceID;

                    String str = string.IsNullOrEmpty(newDevice.Name) ? newId : newDevice.Name;

                    // Case-insensitive match on "TalveRa" in the name, or in the id suffix when
                    // there is no name; without it the device is typed Null, which keeps new
                    // devices out of the list.
                    if (str.ToUpper().IndexOf("TalveRa".ToUpper()) == -1)
                    {
                        device.BluetoothType = BluetoothTypeEnum.Null;
                    }
                    break;

                case BluetoothTypeEnum.BluetoothSensor:
                    DebugMessage("BLE NAME: " + device.DeviceName);

                    break;
            }
        }

        /// <summary>
        /// Each record is handled in its own try, so one bad record is logged and the rest of the
        /// loop in UpdateDeviceData still runs.
        /// </summary>
        private void ProcessAdvertisementRecord(BLEDevice device, AdvertisementRecord record)
        {
            try
            {
                switch (record.Type)
                {
                    case AdvertisementRecordType.Flags:
                        device.Flags = BitConverter.ToString(record.Data).Replace("-", "");
                        break;

                    case AdvertisementRecordType.UuidsComplete16Bit:
                        // Bytes are printed in received order without dashes, so FF E0 gives
                        // "FFE0"; for configurator devices any other value types them Null.
                        device.UuidsComplete16Bit = BitConverter.ToString(record.Data).Replace("-", "");
                        if (device.BluetoothType == BluetoothTypeEnum.BluetoothConfigurator && device.UuidsComplete16Bit != "FFE0")
                        {
                            device.BluetoothType = BluetoothTypeEnum.Null;
                        }
                        break;

                    case AdvertisementRecordType.CompleteLocalName:
                        device.DeviceName = Encoding.UTF8.GetString(record.Data);
                        break;

                    case AdvertisementRecordType.ManufacturerSpecificData:
                        // For sensors the parsed values are logged as a CSV line in debug mode
                        // and, when the web service view model exists, queued for checking and
                        // upload.
                        device.SetData(record.Data);

                        if (device.BluetoothType == BluetoothTypeEnum.BluetoothSensor)
                        {
                            if (device.IsDebug)
                            {
                                string str = $"{device.Time},{device.Temperature},{device.Frequency},{device.Voltage},{BitConverter.ToString(record.Data).Replace("-", "")},{device.FuelId}";
                                bLEDevices.Add(str);
                            }

                            if (_webServiceViewModel != null)
                                QueueDeviceForUpload(_webServiceViewModel.GetBFLSData(device));
                        }
                        break;

                    case AdvertisementRecordType.TxPowerLevel:
                         
                        // Sign adjustment for one byte: 0xF4 reads as 244, bit 0x80 is set, so it
                        // becomes 244 - 256 = -12 and the text is "-12 dBm".
                        int txPower = Convert.ToInt32(MyBluetooth.ByteToHex(record.Data), 16);
                        if ((txPower & 0x80) != 0)
                        {
                            txPower = txPower - 256;
                        }
                        device.TransmittingPower = (sbyte)txPower;
                        device.TxPower = $"{device.TransmittingPower} dBm";
                        break;

                    case AdvertisementRecordType.DeviceAddress:
                       
                        // Bytes are reversed before printing, so 66 55 44 33 22 11 becomes
                        // "11:22:33:44:55:66".
                        device.MacAddress = BitConverter.ToString(Enumerable.Reverse(record.Data).ToArray()).Replace("-", ":").ToUpper();

                        break;
                }
            }
            catch (Exception ex)
            {
                DebugMessage($"Error processing advertisement record: {ex.Message}");
            }
        }

        /// <summary>
        /// Disables the list for the whole attempt so a second tap cannot start a parallel connect.
        /// </summary>
        private async void DevicesListView_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (e?.ItemData == null) return;

            var listView = (Syncfusion.ListView.XForms.SfListView)sender;
            listView.IsEnabled = false;

            
            selectedDevice = e.ItemData as BLEDevice;

            if (selectedDevice.BluetoothType == BluetoothTypeEnum.Null)
            {
                listView.IsEnabled = true;
                return;
            }

            try
            {
                try
                {
                    // Passing false avoids blocking the main thread while the scan thread winds
                    // down; the connect proceeds with scanning being stopped.
                    StopScanThreadTask(false);
                    await PopupNavigation.Instance.PushAsync(new BT.View.LoadingPopupPage(), true);

                    // The connect is cancelled after 15 seconds, which surfaces as
                    // TaskCanceledException and the timeout alert.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    try
                    {
                        var device = selectedDevice.BleDevice;

                       
                        // An existing connection is dropped and given 500 ms before reconnecting.
                        if (device.State == DeviceState.Connected)
                        {
                            await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                            await Task.Delay(500);
                        }

                        await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device, cancellationToken: cts.Token);

                        await Navigation.PushAsync(new NavigationMainPage(selectedDevice), true);

                        await Navigation.PopAllPopupAsync();
                    }
                    catch (TaskCanceledException)
                    {
                        await Navigation.PopAllPopupAsync();
                        await DisplayAlert("Connection Timeout", "Bluetooth connection timed out. Please try again.", "OK");
                    }
                }
                catch (Exception ex)
                {
                    await Navigation.PopAllPopupAsync();
                    await DisplayAlert("Warning", "Bluetooth connection failed. Please reconnect", "OK");
                }
            }
            finally
            {
                // Scanning resumes here only when this page is still on top, as after a failed
                // connect; after a successful push OnAppearing restarts it when the user comes
                // back.
                if (Navigation.NavigationStack.LastOrDefault() == this)
                    StartScanScanThreadTask();
                listView.IsEnabled = true;
            }
        }
         
        /// <summary>
        /// Empties the list in response to pull-to-refresh and always resets the refresh indicator
        /// in the finally block.
        /// </summary>
        private void ClearDevices()
        {
            try
            {
                pullToRefresh.IsRefreshing = true;
                viewModel.ClearBlueDevices();
            }
            catch (OperationCanceledException ex)
            {
                Console.WriteLine("Refresh timed out: " + ex.Message);
            }
            finally
            {
                pullToRefresh.IsRefreshing = false;
            }
        }

        private void DebugMessage(string debugInfo)
        {
            // The timestamp is taken on the calling thread, before the update is queued to the
            // main thread.
            string debugInfo_ = $"{DateTime.Now:HH:mm:ss} >> {debugInfo}\n";

            Device.BeginInvokeOnMainThread(() =>
            {
                if (!debug)
                {
                    DebugLabel.Text = "";
                    return;
                }
                // Messages accumulate in the builder and the whole text is reassigned to the label
                // each time.
                _debugBuilder.Append(debugInfo_);
                DebugLabel.Text = _debugBuilder.ToString();

                if (_autoScroll)
                {
                    DebugScrollView.ScrollToAsync(DebugLabel, ScrollToPosition.End, true);
                }
            });
        }

        private void SetTitle(int count)
        {
            // A count of 0 leaves only "Bluetooth Devices " with no number.
            FuelSensorListTitle.Text = "Bluetooth Devices " + (count > 0 ? count.ToString() : "");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Each appearance starts the scan thread, unless it is still running, and both queue
            // loops with fresh cancellation sources.
            StartScanScanThreadTask();

            _cancellationTokenSource = new CancellationTokenSource();
            _processingTask = Task.Run(() => ProcessDeviceQueue(_cancellationTokenSource.Token));

            _cancellationTokenSource_WriteData = new CancellationTokenSource();
            _processingTask_WriteData = Task.Run(() => WriteDeviceToDB(_cancellationTokenSource_WriteData.Token));
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Passing true blocks until the scan thread ends, then StopProcessing waits for both
            // queue loops.
            StopScanThreadTask(true);
            StopProcessing();
        }

        private void RefreshingBluetoothDevices(object sender, EventArgs e)
        {
            ClearDevices();
        }


         
        /// <summary>
        /// Cancels both loops, then blocks until each finishes its current pass; the empty catch
        /// discards any exception from cancelling or waiting.
        /// </summary>
        public void StopProcessing()
        {
            try
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource_WriteData.Cancel();
                _processingTask?.Wait();
                _processingTask_WriteData?.Wait();
            }
            catch
            {
            }
        }

        public void QueueDeviceForUpload(AG_BFLS_Data device)
        {
            if (!begin_save_check_ble_data) return;

            lock (_uploadQueue)
            {
                _uploadQueue.Enqueue(device);
            }
        }

        /// <summary>
        /// Takes at most one record per pass and waits 50 ms between passes, except that a record
        /// judged normal skips the wait and the next record is taken at once.
        /// </summary>
        private async Task ProcessDeviceQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                AG_BFLS_Data device = null;
                lock (_uploadQueue)
                {
                    if (_uploadQueue.Count > 0)
                    {
                        device = _uploadQueue.Dequeue();
                    }
                }

                if (device != null && !string.IsNullOrEmpty(device.bleId) )
                {

                    var existingObj = BLE_Buffer.Get(device.bleId);

                    // Example: stored frequency 1000 and new 1003 differ by less than 5, so if the
                    // other checks pass the record is dropped and the buffer still holds 1000.
                    if (existingObj != null )
                    {
                        var existingDevice = (AG_BFLS_Data)existingObj;
                        if (existingDevice.bleId == device.bleId)
                        {
                            bool isError = CheckBleDataIsError(device, existingDevice);
                            ShowCheckResult(device.bleId, isError);

                            if (isError)
                            {
                                // A flagged record replaces the stored one and goes on to upload,
                                // so later records are compared with the last flagged one rather
                                // than the last one seen.
                                BLE_Buffer.Update(device.bleId, device);
                                lock (_blue_datas)
                                {
                                    _blue_datas.Enqueue(device);
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // The first record for an id is stored and forwarded regardless of the
                        // check, which then runs with no earlier record only to colour the row.
                        BLE_Buffer.Add(device.bleId, device);
                        lock (_blue_datas)
                        {
                            _blue_datas.Enqueue(device);
                        }

                        ShowCheckResult(device.bleId, CheckBleDataIsError(device));
                         
                    }
                }
                await Task.Delay(50);
            }
        }

        // The list row's colours are set on the main thread, which StopProcessing blocks while it waits for this loop.
        private void ShowCheckResult(string bleId, bool isError)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var DevBle = viewModel.DeviceList.FirstOrDefault(d => d.BleDevice.Id.ToString() == bleId);
                if (DevBle != null)
                {
                    DevBle.IsErrorData = isError;
                    DevBle.SaveOkBackColor = (Color)App.Current.Resources[isError ? "Red" : "Green"];
                }
            });
        }

        /// <summary>
        /// Uploads one record per pass; after a successful reply it moves on at once, otherwise it
        /// waits 100 ms, and a failed record is not put back in the queue.
        /// </summary>
        private async Task WriteDeviceToDB(CancellationToken cancellationToken)
        {
            // The resource dictionary is read once so the main-thread callbacks reuse it.
            var resources = App.Current.Resources;

            while (!cancellationToken.IsCancellationRequested)
            {
                AG_BFLS_Data device = null;
                lock (_blue_datas)
                {
                    if (_blue_datas.Count > 0)
                    {
                        device = _blue_datas.Dequeue();
                    }
                }

                if (device != null && !string.IsNullOrEmpty(device.bleId))
                {
                    var msg = await _webServiceViewModel.UploadBLE_Log(device);
                    if (msg != null)
                    {
                        // Counted as saved only when the reply's type is "0001" and its message is
                        // "success"; the row's save colour is set green or red to match.
                        bool success = msg.Type == "0001" && msg.Message == "success";
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var DevBle = viewModel.DeviceList.FirstOrDefault(d => d.BleDevice.Id.ToString() == device.bleId);
                            if (DevBle != null)
                            {
                                DevBle.SaveDBBackColor = (Color)resources[success ? "Green" : "Red"];
                            }
                        });
                        if (success)
                            continue;
                    }
                }
                await Task.Delay(100);
            }
        }


        /// <summary>
        /// Returns true when the record is out of range or has changed too much; checks run in
        /// order and the first failing one returns.
        /// </summary>
        private bool CheckBleDataIsError(AG_BFLS_Data ble_data1, AG_BFLS_Data ble_data2 = null)
        {
           
            double voltage;

            // Volts must lie within 7.0 to 7.6 inclusive, so "6.9V" fails; a percentage below 99
            // fails; a value with neither unit skips this check.
            if (ble_data1.Voltage.IndexOf("V") != -1)
            {
                voltage = double.Parse(ble_data1.Voltage.Replace("V", ""));

                if (voltage < 7.0 || voltage > 7.6)
                {
                    return true;
                }
            }
            else if (ble_data1.Voltage.IndexOf("%") != -1)
            {
                voltage = double.Parse(ble_data1.Voltage.Replace("%", ""));

                if (voltage < 99 )
                {
                    return true;
                }
            }

            // Any frequency above 0 and below 10000 fails, so "12000" passes; an empty value skips
            // the check.
            if ( !string.IsNullOrEmpty( ble_data1.PCB_Frequency) ) {
                double pcb_frequency = double.Parse(ble_data1.PCB_Frequency);

                if (pcb_frequency > 0 && pcb_frequency < 10000)
                {
                    return true;
                }
            }
             

            // The first reading strictly between -20 and 80 becomes the reference temperature.
            if (this.current_temp == -100)
            {
                if (ble_data1.Temperature > -20 && ble_data1.Temperature < 80)
                {
                    this.current_temp = ble_data1.Temperature;
                }
            }

            if (this.current_temp != -100)
            {
                // Example: reference 25 and reading 28 differ by 3, so the record fails and 28
                // becomes the new reference, shared by the next record from any device.
                if (Math.Abs(ble_data1.Temperature - this.current_temp) >= 3)
                {
                    this.current_temp = ble_data1.Temperature;
                    return true;
                }
            }

            // With an earlier record for the same id, a frequency change of 5 or more or a
            // temperature change of 3 or more fails.
            if (ble_data1  != null && ble_data2 != null)
            {
                if (Math.Abs( double.Parse( ble_data1.Frequency) - double.Parse(ble_data2.Frequency) )  >= 5)
                {
                    return true;
                }

                if (Math.Abs(ble_data1.Temperature - ble_data2.Temperature) >= 3)
                {
                    return true;
                }
            }

            
            return false;
        }

        /// <summary>
        /// Clears the stop flag before starting so the new loop does not exit at once; if the loop
        /// is already running it only logs.
        /// </summary>
        private void StartScanScanThreadTask()
        {
            if (!ScaningThreadTask)
            {
                stopScanThread = false;
                ScanThreadTask = Task.Run(ScanThreadMethod);
            }
            else
            {
                DebugMessage("scaning task");
            }
        }

        /// <summary>
        /// Cancelling the round ends the infinite delay in ScanThreadMethod promptly; with isWait
        /// the caller's thread sleeps in 100 ms steps until the scan thread clears its running
        /// flag.
        /// </summary>
        private void StopScanThreadTask(bool isWait = true)
        {
            stopScanThread = true;
            _cts?.Cancel();

            if (isWait)
            {
                while (ScaningThreadTask)
                {
                    Thread.Sleep(100);
                    DebugMessage("wait stop scaning task");
                }
            }
        }

        private async void About_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PushAsync(new BT.View.AboutPage());
        }

        /// <summary>
        /// Scanning is stopped and waited for before building the workbook, and restarted in the
        /// finally block even when the export fails.
        /// </summary>
        private async void ExportExcel()
        {
            StopScanThreadTask(true);
            try
            {
                try
                {
                    using var workbook = new XLWorkbook();

                    var sheet = workbook.Worksheets.Add("Sheet1");

                    // 添加标题
                    sheet.Cell("A1").Value = "Time";
                    sheet.Cell("B1").Value = "Temperature";
                    sheet.Cell("C1").Value = "Frequency";
                    sheet.Cell("D1").Value = "Voltage";
                    sheet.Cell("E1").Value = "Raw HEX";
                    sheet.Cell("F1").Value = "ID";

                    // 设置标题样式
                    sheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    sheet.Row(1).Style.Font.Bold = true;

                    // 添加数据行
                    for (int i = 0; i < bLEDevices.Count; i++)
                    {
                        string[] str = bLEDevices[i].Split(',');

                        // Row i + 2 because row 1 holds the headers; the voltage field loses its
                        // "V" or "%" unit before being parsed as a number.
                        sheet.Cell(i + 2, 1).Value = DateTime.Parse(str[0]);
                        sheet.Cell(i + 2, 2).Value = double.Parse(str[1].Trim());
                        sheet.Cell(i + 2, 3).Value = double.Parse(str[2].Trim());
                        sheet.Cell(i + 2, 4).Value = double.Parse(str[3].Replace("V", "").Replace("%", "").Trim());
                        sheet.Cell(i + 2, 5).Value = str[4].Trim();
                        sheet.Cell(i + 2, 6).Value = str[5].Trim();

                        // Example: 1234.5 is shown as "1,234.50".
                        sheet.Cell(i + 2, 2).Style.NumberFormat.Format = "#,##0.00";
                        sheet.Cell(i + 2, 3).Style.NumberFormat.Format = "#,##0.00";
                        sheet.Cell(i + 2, 4).Style.NumberFormat.Format = "#,##0.00";
                    }
                    // 调整列宽，排除 iOS 平台
                    if (Device.RuntimePlatform != "iOS")
                    {
                        sheet.Columns().AdjustToContents();
                    }
                    using var memoryStream = new MemoryStream();
                    workbook.SaveAs(memoryStream);
                    // The stream is rewound so the save service reads the workbook from its start.
                    memoryStream.Position = 0;
                    // 保存并查看文件
                    await DependencyService.Get<ISave>().SaveAndView("DataLogging.xlsx", "application/msexcel", memoryStream);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Warning", "Error occurred during Excel file export: " + ex.Message, "OK");
                }
            }
            finally
            {
                StartScanScanThreadTask();
            }
        }

        private void Export_Clicked(object sender, EventArgs e)
        {
            // ExportExcel is async void, so this returns before the export finishes; its errors
            // are shown as alerts inside it.
            ExportExcel();
        }

        /// <summary>
        /// Each branch formats the value the same way, so -65 yields "-65dBm".
        /// </summary>
        private string GetSignalQualityDescription(int rssi)
        {
            if (rssi >= -30)
            {
                return $"{rssi}dBm";
            }
            else if (rssi >= -70)
            {
                return $"{rssi}dBm";
            }
            else if (rssi >= -90)
            {
                return $"{rssi}dBm";
            }
            else
            {
                return $"{rssi}dBm";
            }
        }

        private void Debug_Clicked(object sender, EventArgs e)
        {

            // Flips the debug flag, then calls initiDebug.
            if (debug)
            {
                debug = false;
            }
            else
            {
                debug = true;
            }

            initiDebug();
        }

    }
}
