/*
 * Settings page for a connected BLE device that binds to the device object and turns button taps
 * into command byte arrays from BluetoothTarget.CreateCommandBytes, placed on the device's
 * CommandQueueCache rather than sent here. While the page shows, the device's StopAutoCommand flag
 * is set, and the page queues requests for all settings and the broadcast protocol; leaving the
 * page clears the flag. Restart, power saving and factory reset each ask for confirmation before
 * queueing. Password and serial-number changes open popups through PopupNavigation.
 */
using BT.Class;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Services;
using Syncfusion.Licensing;
using Syncfusion.SfChart.XForms;
using System;
using Syncfusion.XlsIO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Button = Xamarin.Forms.Button;
using KeyboardFlags = Xamarin.Forms.KeyboardFlags;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingPage : ContentPage
    {
        private BLEDevice device;
        public SettingPage(BLEDevice device)
        {
            InitializeComponent();
            this.device = device;
            // Both calls run before BindingContext is set, so the page binds to a device on which
            // they have already run.
            device.BluetoothBroadcastPowerViewModel();
            device.BluetoothBroadcastDataProtocolViewModel();
            BindingContext = device;
        }


        private async void Restart_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Warning", "Are you sure you want to restart the device ?", "Yes", "No"))
            {
                try
                {
                    ((Button)sender).IsEnabled = false;
                    // The button is re-enabled in finally right after queueing, so it stays
                    // disabled only while the command is built and queued, not until the device
                    // replies.
                    var cmd = BluetoothTarget.CreateCommandBytes(this.device, CommandType.Restart.GetDescription(), "");
                    device.CommandQueueCache.Enqueue(cmd);

                }
                catch (Exception ex)
                {
                    // Errors from building or queueing the command are shown to the user instead
                    // of escaping the async void handler.
                    await DisplayAlert("Warning", ex.Message, "Cancel");
                }
                finally
                {
                    ((Button)sender).IsEnabled = true;
                }
            }
        }
        private async void Close_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Warning", "The Bluetooth sensor functionalities have been disabled to conserve power. The sensor is now in low-power mode. To resume normal operation, use the magnetic switch to wake up the sensor. Are you sure you want to proceed?", "Yes", "No"))
            {
                try
                {
                    ((Button)sender).IsEnabled = false;
                    // Same confirm, disable, queue and re-enable pattern as restart, with the
                    // power saving command.
                    var cmd = BluetoothTarget.CreateCommandBytes(this.device, CommandType.PowerSavingMode.GetDescription(), "");
                    device.CommandQueueCache.Enqueue(cmd);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Warning", ex.Message, "Cancel");
                }
                finally
                {
                    ((Button)sender).IsEnabled = true;
                }
            }
        }

        private async void Reset_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Warning", "Are you sure you want to restore factory Settings ?", "Yes", "No"))
            {
                try
                {
                    ((Button)sender).IsEnabled = false;
                    // Queues the factory reset command; nothing here refreshes the page's values
                    // afterwards.
                    var cmd = BluetoothTarget.CreateCommandBytes(this.device, CommandType.RestoreFactoryDefaults.GetDescription(), "");
                    device.CommandQueueCache.Enqueue(cmd);

                }
                catch (Exception ex)
                {
                    await DisplayAlert("Warning", ex.Message, "Cancel");
                }
                finally
                {
                    ((Button)sender).IsEnabled = true;
                }
            }

        }
        private async void ModifyPassword_Clicked(object sender, EventArgs e)
        {

            await PopupNavigation.Instance.PushAsync(new PasswordChangePage(device), true);
        }
        private async void SaveAllConfig_Clicked(object sender, EventArgs e)
        {
            // SelectConfig is built from this device, and its SaveConfigAsync does the saving.
            Print.SelectConfig all_txtdata = new Print.SelectConfig(device);
            await all_txtdata.SaveConfigAsync();
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {

                device.CurrentPageName = this.Title;
                // The flag stays set until OnDisappearing clears it, and the 200 ms wait comes
                // after it is set and before the two requests are queued.
                device.StopAutoCommand = true;
                await Task.Delay(200);
                // Requests all settings first, then the broadcast protocol, in that queue order.
                device.CommandQueueCache.Enqueue(BluetoothTarget.CreateCommandBytes(this.device, CommandType.All.GetDescription(), ""));
                device.CommandQueueCache.Enqueue(BluetoothTarget.CreateCommandBytes(this.device, CommandType.GetBroadcastProtocol.GetDescription(), ""));
            }
            catch
            {

            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Clears the flag that OnAppearing and ChangeSN_Clicked set.
            device.StopAutoCommand = false;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled, so it does not navigate
            // back from this page.
            return true;
        }

        private async void ChangeSN_Clicked(object sender, EventArgs e)
        {

            var button = (Button)sender;
            button.IsEnabled = false;
            try
            {   if (!device.IsCheckPassword)
                {
                    await DisplayAlert("Error", "The verification password is incorrect. Please re-enter the correct password and then modify the SN.", "OK");
                    return;
                }
                // Sets the flag again before the popup opens.
                device.StopAutoCommand = true;
                // Await the asynchronous method directly
                await OpenModifyIDPageAsync();
            }
            catch (Exception ex)
            {
                // Handle any other exceptions
                await DisplayAlert("Error", "An error occurred while modifying the fuel ID.", "OK");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async Task OpenModifyIDPageAsync()
        {
            // Falls back to an alert when no popup navigation instance is available.
            if (PopupNavigation.Instance != null)
            {
                await PopupNavigation.Instance.PushAsync(new ModifyFuelIdPopupPage(device), true);
            }
            else
            {
                // If the PopupNavigation instance is not available, display an error
                await DisplayAlert("Error", "Popup navigation is not available.", "OK");
            }
        }

        private void DefaultDATA_Clicked(object sender, EventArgs e)
        {
            // 1024 acts as a marker that no defaults have been stored yet. Example: Config holds
            // 1024 and the device interval is 500, so Config takes 500 and the device's own
            // protocol, and the next two lines write them back unchanged. On later taps Config no
            // longer holds 1024, so the device is reset to those stored values.
            if (Config.DefaultBroadcastInterval==1024)
            {
                Config.DefaultBroadcastInterval = device.BroadcastInterval;
                Config.DefaultBroadcastDataProtocol = device.Broadcast_data_protocol;
            }
            device.BroadcastInterval= Config.DefaultBroadcastInterval;
            device.Broadcast_data_protocol= Config.DefaultBroadcastDataProtocol;
        }
    }
}
