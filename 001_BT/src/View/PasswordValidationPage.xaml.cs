/*
 * Shows a popup that takes an eight-character numeric password, turns it into space-separated hex
 * bytes and writes a password-verification command to the Bluetooth device given to the
 * constructor, which each click reuses.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using BT.Class;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordValidationPage : PopupPage
    {
        private BLEDevice devices;

        public PasswordValidationPage(BLEDevice devices)
        {
            InitializeComponent();
            this.devices = devices;
        }

        private async void PasswordValidation_Clicked(object sender, EventArgs e)
        {
            // Null text becomes empty and surrounding whitespace is dropped, so an empty entry
            // fails the length check below.
            string password = (passwordEntry.Text ?? string.Empty).Trim();
            int length = 8;

            // Only exactly eight characters pass; shorter and longer input both stop here.
            if (password.Length != length)
            {
                await DisplayAlert("Error", $"Password must be at least {length} characters long.", "OK");
                return;
            }

            Button button = (Button)sender;
            // Stays disabled until the finally block, so taps during the awaited write are
            // ignored.
            button.IsEnabled = false;

            // Each character is parsed as a decimal number and written as two lowercase hex
            // digits, so "12345678" becomes "01 02 03 04 05 06 07 08"; a non-digit throws
            // FormatException.
            try
            {
                // 将密码转换为16进制字符串
                string passwordHex = $"{Convert.ToInt32(password.Substring(0, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(1, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(2, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(3, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(4, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(5, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(6, 1)).ToString("x2")} {Convert.ToInt32(password.Substring(7, 1)).ToString("x2")}";
                devices.NewPassword = password;
                var value = BluetoothTarget.CreateCommandBytes(devices, CommandType.VerifyPassword.GetDescription(), passwordHex);
                await devices.Characteristic.WriteAsync(value);
            }
            catch (FormatException)
            {
                await DisplayAlert("Error", $"Password must be {length} digits.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Warning", ex.Message ?? "", "OK");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }
    }
}
