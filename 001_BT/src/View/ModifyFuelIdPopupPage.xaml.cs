/*
 * Lets the user choose a new numeric ID for a BLE device and send it to the device as a change-ID
 * command. In automatic ID mode the number box is filled from the shared Config.ID and writes back
 * to it; otherwise the page binds to the device. Confirm turns the value into hex, builds the
 * command bytes and writes them only when the device is connected, then turns automatic mode on.
 * Closing the page clears the device's StopAutoCommand flag.
 */
using BT.Class;
using Plugin.BLE.Abstractions;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ModifyFuelIdPopupPage : PopupPage
    {
        public BLEDevice devices;
        public ModifyFuelIdPopupPage(BLEDevice devices)
        {
            InitializeComponent();
            this.devices = devices;
            // In automatic mode no binding is set, because OnAppearing fills the box from
            // Config.ID.
            if (!Config.IsAutoID)
            {
                BindingContext = devices;
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (Config.IsAutoID)
            {
                newFuelId.Value = Config.ID;
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            devices.StopAutoCommand = false;
        }
        /// <summary>
        /// Looks through the navigation stack and then the modal stack, newest page first. It
        /// returns the first EmptyFullPage that is a tab of a TabbedPage, or null if there is none.
        /// </summary>
        public EmptyFullPage FindSensorCommandPage()
        {
            foreach (var item in GetCurrentNavigationStack())
            {
                if (item is TabbedPage tabbedPage)
                {
                    foreach (var page in tabbedPage.Children)
                    {
                        if (page is EmptyFullPage sensorCommandPage)
                        {
                            return sensorCommandPage;        
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Works lazily with yield, so the search stops at the first match without walking the rest
        /// of the stacks.
        /// </summary>
        private IEnumerable<Page> GetCurrentNavigationStack()
        {
            var navigation = Application.Current.MainPage.Navigation;
            if (navigation.NavigationStack.Count > 0)
            {
                foreach (var page in navigation.NavigationStack.Reverse())
                {
                    yield return page;
                }
            }
            if (navigation.ModalStack.Count > 0)
            {
                foreach (var page in navigation.ModalStack.Reverse())
                {
                    yield return page;
                }
            }
        }

        private void newFuelId_ValueChanged(object sender, Syncfusion.SfNumericTextBox.XForms.ValueEventArgs e)
        {
            if(Config.IsAutoID)
            {
                // Keeps Config.ID in step with the box only while automatic mode is on.
                Config.ID = (int)newFuelId.Value;
            }
        }



        private async void Confirm_Clicked(object sender, EventArgs e)
        {
            try
            {
                ((Button)sender).IsEnabled = false;
                devices.NewFuelId = (int)newFuelId.Value;


                // For example, ID 300 gives "12c", padded to "00012c". PadLeft never truncates, so
                // IDs above 0xFFFFFF give more than six digits.
                string hexString = Convert.ToString(devices.NewFuelId, 16).PadLeft(6, '0');
                // Splits the digits into byte pairs, so "00012c" becomes "00 01 2c".
                hexString = hexString.Insert(2, " ").Insert(5, " ");

                byte[] writeBytes = BluetoothTarget.CreateCommandBytes(devices, CommandType.ChangeID.GetDescription(), hexString);
                // When the device is not connected the write is skipped without a message, but
                // Config is still updated below.
                if (devices.BleDevice != null && devices.BleDevice.State == DeviceState.Connected && devices.Characteristic != null)
                    await devices.Characteristic.WriteAsync(writeBytes);
                Config.ID = (int)newFuelId.Value;
                Config.IsAutoID = true;
            }
            catch (Exception ex)
            {
                // Any error from building or writing the command is shown as an alert, and the
                // finally block turns the button back on.
                await DisplayAlert("Warning", ex.Message ?? "", "OK");
            }
            finally
            {
                ((Button)sender).IsEnabled = true;
            }
            
        }

        private void DecreaseID_Clicked(object sender, EventArgs e)
        {
            try
            {
                ((Button)sender).IsEnabled = false;
                // Automatic mode is switched on only after the value has changed.
                newFuelId.Value = newFuelId.Value - 1;
                Config.IsAutoID = true;

            }
            finally
            {
                ((Button)sender).IsEnabled = true;
            }
        }

        private void IncreaseID_Clicked(object sender, EventArgs e)
        {
            try
            {
                ((Button)sender).IsEnabled = false;
                newFuelId.Value = newFuelId.Value + 1;
                Config.IsAutoID = true;

            }
            finally
            {
                ((Button)sender).IsEnabled = true;
            }
        }
    }
}
