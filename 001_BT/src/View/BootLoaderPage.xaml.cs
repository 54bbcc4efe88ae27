/*
 * Drives a firmware-upgrade screen for one BLE device, built on Xamarin.Forms with a Syncfusion
 * step view showing progress. The constructor shows the device name and SN, marks step 2 done, and
 * leaves only file selection enabled. Picking a valid .ENC file marks step 3 and enables Upload.
 * Upload marks step 4, resets the file picker's counters and stores a handshake buffer on the
 * device's updater. Other buttons queue an exit command or drop and re-establish the BLE link,
 * pausing the scan on the "General" page meanwhile.
 */
using BT.Class;
using Plugin.BLE;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BootLoaderPage : ContentPage
    {
        /// <summary>
        /// Set only by the device constructor. It is also the binding context, so the XAML bindings
        /// read its properties.
        /// </summary>
        public readonly BLEDevice device;
        public BootLoaderPage()
        {
            InitializeComponent();
            UpdateSpanText();
            UpdateStepViewStatus(2);

        }
        
        public BootLoaderPage(BLEDevice device)
        {
            InitializeComponent();
            this.device = device;
            this.BindingContext= device;
            UpdateSpanText();
            UpdateStepViewStatus(2);
        }

        /// <summary>
        /// Resets the status label to a bare newline in gray. It enables the select button and
        /// disables Upload, so a file must be chosen before an upload can start.
        /// </summary>
        private void UpdateSpanText(){
            if(device != null){
                spanBleName.Text = "\nName:" + device.DeviceName;
                spanBleSN.Text = string.Format("\nSN:{0}\n", device.FuelId);
            }
            Color info = (Color)Application.Current.Resources["Gray-400"];
            UpdatBleStatus($"\n", info);

            UpdateButton(btnSelectFile, false);
            UpdateButton(btnUpload, true);
        }
        /// <summary>
        /// With isDisable true the button is gray and disabled. With the default false it gets the
        /// label text color, a blue border, and is enabled.
        /// </summary>
        public void UpdateButton(Button Button, bool isDisable = false)
        {
            if (isDisable)
            {
                Color info = (Color)Application.Current.Resources["Gray-400"];
                Button.TextColor = info;
                Button.BorderColor = info;
            }
            else
            {
                Color textColor = (Color)Application.Current.Resources["labTextColor"];
                Color info = (Color)Application.Current.Resources["Blue"];
                Button.TextColor = textColor;
                Button.BorderColor = info;
            }
            Button.IsEnabled = !isDisable;
        }

        /// <summary>
        /// The int is shown with two decimals; for example, 42 becomes "Firmware upgrade:42.00%.".
        /// </summary>
        public void UpdateFirmwareUpgradeProgress(int percent){
            spanFirmwareUpgradeProgress.Text = string.Format("\nFirmware upgrade:{0:F2}%.",percent);
        }
        public void SetFirmwareUpgradeProgress(string msg)
        {
            spanFirmwareUpgradeProgress.Text = "\n" + msg;
        }

        public void UpdateBootloaderEnablement(string msg)
        {
            spanBootloaderEnablement.Text = msg;
        }
        public void UpdatBleStatus(string msg, Color color)
        {
            spanBleStatus.Text = msg;
            spanBleStatus.TextColor = color;
        }
        /// <summary>
        /// Values 1 to 4 mark that step Completed, and 5 marks step 5 InProgress and shows the
        /// completion alert. Any other value changes nothing. Exceptions, including one from the
        /// alert, are swallowed.
        /// </summary>
        public async void UpdateStepViewStatus(int setup)
        {
            try
            {
                switch (setup)
                {
                    case 1:
                        stepView1.Status = Syncfusion.XForms.ProgressBar.StepStatus.Completed;
                        break;
                    case 2:
                        stepView2.Status = Syncfusion.XForms.ProgressBar.StepStatus.Completed;
                        break;
                    case 3:
                        stepView3.Status = Syncfusion.XForms.ProgressBar.StepStatus.Completed;
                        break;
                    case 4:
                        stepView4.Status = Syncfusion.XForms.ProgressBar.StepStatus.Completed;
                        break;
                    case 5:
                        stepView5.Status = Syncfusion.XForms.ProgressBar.StepStatus.InProgress;
                        await DisplayAlert("OTA", "The OTA firmware upgrade is complete.Please check the Bluetooth version number.", "OK");
                        break;
                }
            }
            catch (Exception) { }

        }
        /// <summary>
        /// A new FilePickerService replaces the previous one, so earlier file data and counters are
        /// dropped. An empty error means the pick succeeded, and IsENCFile then decides between the
        /// two outcomes.
        /// </summary>
        private async void Select_Clicked(object sender, EventArgs e)
        {
            device.otaUpdater.filePicker = new FilePickerService();
            await device.otaUpdater.filePicker.PickFileAsync();

            if (string.IsNullOrEmpty(device.otaUpdater.filePicker.error))
            {
                if (!device.otaUpdater.filePicker.IsENCFile)
                {
                    span2.Text = "\n Select a .ENC File";
                    span3.Text = "\n ";
                    await DisplayAlert("Invalid File", "The selected file is not an .ENC file. Please select a valid .ENC file.", "OK");

                    // A rejected file sets step 1, disables Upload and clears both progress texts,
                    // the same as a failed pick.
                    UpdateStepViewStatus(1);
                    UpdateButton(btnUpload, true);
                    UpdateBootloaderEnablement("");
                    SetFirmwareUpgradeProgress("");
                }
                else
                {
                    span2.Text = "\nName:" + device.otaUpdater.filePicker.FileName;
                    span3.Text = string.Format("\nSize:{0} bytes",device.otaUpdater.filePicker.length);

                    UpdateStepViewStatus(3);
                    UpdateButton(btnUpload, false);
                    UpdateBootloaderEnablement("");
                    SetFirmwareUpgradeProgress("");
                }
            }
            else
            {
                span2.Text = "\n Select a .ENC File";
                span3.Text = "\n ";

                UpdateStepViewStatus(1);
                UpdateButton(btnUpload, true);
                UpdateBootloaderEnablement("");
                SetFirmwareUpgradeProgress("");
                await DisplayAlert("File", "File selection failed:" + device.otaUpdater.filePicker.error, "Cancel");
            }
        }

        /// <summary>
        /// Drops and reopens the BLE link to the same device. The scan on the "General" page is
        /// paused around the reconnect and restarted afterwards. If that page cannot be found,
        /// nothing happens.
        /// </summary>
        private async void ReconnectBle()
        {
            var generalPage = FindGeneralPage();
            if (generalPage == null)
                return;
            try
            {
                // The Id is captured first because BleDevice is replaced by the reconnect below.
                var ble_grid = device.BleDevice.Id;

                var adapter = CrossBluetoothLE.Current.Adapter;
                await adapter.DisconnectDeviceAsync(device.BleDevice);

                Console.WriteLine("BLE Disconnect");

                // Scanning is stopped on the thread pool before the connect attempt.
                await Task.Run(generalPage.StopScanTask);

                // Clears the cached characteristic, since it belonged to the old connection.
                device.Characteristic = null;
                // The token cancels the connect after 60 seconds, which surfaces as
                // TaskCanceledException.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    try
                    {
                        device.BleDevice = await adapter.ConnectToKnownDeviceAsync(ble_grid, cancellationToken: cts.Token);
                        Console.WriteLine("BLE Connected");
                    }
                    catch (TaskCanceledException)
                    {
                        generalPage.StartScanTask();
                        await DisplayAlert("Connection Exception", "Connection failed, please reconnect.", "OK");
                        return;
                    }
                }

                // A connect that returns without error can still leave the device disconnected. In
                // that case the labels are reset and the user is told to reconnect.
                if (device.BleDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected)
                {
                    UpdateSpanText();
                    await DisplayAlert("Bluetooth Disconnected", "Bluetooth connection has been disconnected. Please exit and reconnect the Bluetooth sensor.", "OK");
                }
                generalPage.StartScanTask();
            }
            catch (Exception ex)
            {
                // Any other failure shows its message, then returns to the navigation root on the
                // main thread.
                await DisplayAlert("Exception", ex.Message, "OK");
                Device.BeginInvokeOnMainThread(() =>
                {
                    Navigation.PopToRootAsync();
                });
            }

        }
        private void Upload_Clicked(object sender, EventArgs e)
        {
            Upload();
        }

        /// <summary>
        /// Marks step 4 even when device is null. It resets the picker to a 10-second timeout, a
        /// fresh wait time and index 0, then sleeps 100 ms on the calling thread. Finally it stores
        /// 50 bytes of 0xA7 as handshakeData; nothing on this page sends that buffer.
        /// </summary>
        private void Upload()
        {
            UpdateStepViewStatus(4);
            if (device != null)
            {
                device.otaUpdater.filePicker.TimeOutSeconds = 10;
                device.otaUpdater.filePicker.ResetWaitTime();
                device.otaUpdater.filePicker.CurrentIndex = 0;
                Thread.Sleep(100);
                byte[] bootCommand = Enumerable.Repeat((byte)0xA7, 50).ToArray();
                device.otaUpdater.handshakeData = bootCommand;
            }
            spanBootloaderEnablement.Text = "Enabling Bootloader";
        }

        /// <summary>
        /// Walks up the parent chain to the first NavigationMainPage. It returns that page's child
        /// whose Title matches, cast to EmptyFullPage. It returns null if there is no such
        /// ancestor, no matching child, or the child is another type.
        /// </summary>
        private EmptyFullPage FindGeneralPage(string title= "General")
        {
            Element element = Parent;
            while (element != null && !(element is NavigationMainPage))
            {
                element = element.Parent;
            }

            if (element is NavigationMainPage tabbedPage)
            {
                var foundPage = tabbedPage.Children.FirstOrDefault(p => p.Title == title);
                return foundPage as EmptyFullPage;
            }
            return null;
        }

        /// <summary>
        /// Records this page's title on the device and sets StopAutoCommand. Any exception, such as
        /// one from a null device, is ignored.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            try{
                device.CurrentPageName = this.Title;
                device.StopAutoCommand = true;
            }
            catch { }
        }

        /// <summary>
        /// Clears the flag set in OnAppearing.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            device.StopAutoCommand = false;
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so the page is left only through code
        /// such as PopToRootAsync.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        private void Restart_Clicked(object sender, EventArgs e)
        {
            ReconnectBle();
        }

        /// <summary>
        /// Only while connected, this queues 128 bytes of 0xEF on CommandQueueCache. When the
        /// device is not connected, the click does nothing.
        /// </summary>
        private void ExitOTA_Clicked(object sender, EventArgs e)
        {
            if (device.BleDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                byte[] cmd = Enumerable.Repeat((byte)0xEF, 128).ToArray();
                device.CommandQueueCache.Enqueue(cmd);
            }
        }

    }
}
