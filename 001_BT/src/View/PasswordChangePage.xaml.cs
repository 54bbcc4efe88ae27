/*
 * A popup that takes a password twice, requires both entries to be eight characters and equal,
 * turns each digit into a two-digit hex byte and writes a set-password command to the device's
 * characteristic. The device object passed to the constructor is shared: its NewPassword is set
 * before the write, and its StopAutoCommand flag is cleared when the popup disappears.
 */
using System;
using BT.Class;
using BT.ViewModels;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordChangePage : PopupPage
    {
        BLEDevice devices;
        public PasswordChangePage(BLEDevice devices)
        {
            InitializeComponent();
            this.devices = devices;
        }

        async void ChangePassword_Clicked(object sender, EventArgs e)
        {
            // A null Entry text becomes an empty string, so Trim and Length never throw and an
            // empty field fails the length check.
            string newPassword = (newPasswordEntry.Text ?? "").Trim();
            string confirmPassword = (confirmPasswordEntry.Text ?? "").Trim();
            
            int passwordlength = 8;
            // Input password validation
            if (newPassword.Length != passwordlength || confirmPassword.Length != passwordlength)
            {
                await DisplayAlert("Error", $"Password must be at least {passwordlength} characters long.", "OK");
                return;
            }

            // Password match validation
            if (newPassword != confirmPassword)
            {
                await DisplayAlert("Error", "Passwords do not match. Please re-enter.", "OK");
                newPasswordEntry.Text = "";
                confirmPasswordEntry.Text = "";
                return;
            }

            var btn = (Button)sender;
            // Disabling the button stops a second tap from starting another write while this one
            // is awaited; the finally block re-enables it on every path.
            btn.IsEnabled = false;

            try
            {
                // Each character is parsed on its own and formatted as two lowercase hex digits,
                // so "12345678" becomes "01 02 03 04 05 06 07 08". A non-digit character throws
                // FormatException, which is caught below.
                string passwordHex = $"{Convert.ToInt32(newPassword.Substring(0, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(1, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(2, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(3, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(4, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(5, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(6, 1)).ToString("x2")} {Convert.ToInt32(newPassword.Substring(7, 1)).ToString("x2")}";

                // This is assigned before the write, so it stays set even if the write throws.
                devices.NewPassword = newPassword;

                var bytecomand = BluetoothTarget.CreateCommandBytes(devices, CommandType.SetPassword.GetDescription(), passwordHex);
                await devices.Characteristic.WriteAsync(bytecomand);
            }
            catch (FormatException)
            {
                await DisplayAlert("Error", $"Password must be {passwordlength} digits.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Warning", ex.Message ?? "", "OK");
            }
            finally { btn.IsEnabled = true; }

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();            
            devices.StopAutoCommand = false;
        }

    }


}
