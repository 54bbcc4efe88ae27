/*
 * Collects one calibration point (fixed volume, level and volume) from three numeric up-down
 * controls and appends it to the bound BLE device's calibration lists. The device's
 * MaxCalibrationData holds the last accepted point. SetNumberMinVolume and Confirm_Clicked both
 * read it, so every point after the first must exceed it in all three values. When a point is
 * accepted, the owning CalibrationPage is asked to refresh its XY data and the popups are closed.
 */
using BT.Class;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalibrationDataInputPopupPage : PopupPage
    {
        public readonly BLEDevice device;
        /// <summary>
        /// Optional owner page; when it is null, no refresh is requested.
        /// </summary>
        private CalibrationPage calibrationPage1;
        public CalibrationDataInputPopupPage(BLEDevice devices, CalibrationPage calibrationPage)

        {
       
            calibrationPage1 = calibrationPage;
            device = devices;
            BindingContext = devices;
            InitializeComponent();


        }

        /// <summary>
        /// Sets each control's lower bound to the last accepted point, so the spinners start from
        /// the current maximum.
        /// </summary>
        public void SetNumberMinVolume()
        {
            numericData0To5000.Minimum = device.MaxCalibrationData.FixVolume;
            numericVolume.Minimum = device.MaxCalibrationData.Volume;
            numericLevel.Minimum = device.MaxCalibrationData.Level;
        }

        public void ResetVolume(int volume)
        {
            numericData0To5000.Value = volume;
            numericLevel.Value = volume;
            numericVolume.Value = volume;
        }
        private async void Confirm_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Caps the list at 100 entries; after the alert the popup still closes.
                if (device.InputCalibrationDataView.Count >= 100)
                {
                    await DisplayAlert("Error", "The maximum number of calibration records (100) has been reached. You cannot add more records at this time", "OK");
                }
                else
                {
                    var d = new InputCalibrationData();
                    // The index is 1-based, so an empty list yields 1, and that first point skips
                    // the ordering checks below.
                    d.Index = device.InputCalibrationDataView.Count + 1;
                    d.FixVolume = Convert.ToInt32(numericData0To5000.Value);
                    d.Level = Convert.ToInt32(numericLevel.Value);
                    // Rounds the volume to three decimals through text, so 12.34567 becomes
                    // 12.346.
                    d.Volume = float.Parse(Convert.ToDouble(numericVolume.Value).ToString("F3"));
                    // Each value must be strictly greater than the stored maximum, and an equal
                    // value fails. On failure the method returns before the closing call, so the
                    // popup stays open for correction.
                    if (d.Index != 1)
                    {
                        if (d.FixVolume <= device.MaxCalibrationData.FixVolume)
                        {
                            await FlashWarningAsync(numericData0To5000);
                            return;
                        }
                        if (d.Level <= device.MaxCalibrationData.Level)
                        {
                            await FlashWarningAsync(numericLevel);
                            return;
                        }
                        if (d.Volume <= device.MaxCalibrationData.Volume)
                        {
                            await FlashWarningAsync(numericVolume);
                            return;
                        }
                    }

                    // The stored maximum becomes this point, and the next entry is compared
                    // against it.
                    device.MaxCalibrationData.Index = d.Index;
                    device.MaxCalibrationData.FixVolume = d.FixVolume;
                    device.MaxCalibrationData.Level = d.Level;
                    device.MaxCalibrationData.Volume = d.Volume;
                    device.InputCalibrationDataView.Add(d);
                    if (calibrationPage1 != null)
                    {
                        calibrationPage1.UpdateXYData();
                    }
                    device.CalibrationView.Add(new Calibration { Level = d.Level, Volume = d.Volume });
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown as a warning, and the popup still closes afterwards.
                await DisplayAlert("Warning", ex.Message ?? "", "OK");
            }

            await Navigation.PopAllPopupAsync(true);
        }

        private async Task FlashWarningAsync(Syncfusion.SfNumericUpDown.XForms.SfNumericUpDown sfNumericUpDown)
        {
            var originalColor = sfNumericUpDown.BorderColor;
            var flashColor = Color.Red;
            // Six steps of 250 ms alternate red on even steps and the original colour on odd
            // steps, about 1.5 s in total.
            for (int i = 0; i < 6; i++)
            {
                sfNumericUpDown.BorderColor = (i % 2 == 0) ? flashColor : originalColor;
                await Task.Delay(250);
            }
            sfNumericUpDown.BorderColor = originalColor;
            sfNumericUpDown.Focus();
        }

        private void Clear_Clicked(object sender, EventArgs e)
        {
            numericData0To5000.Value = 0;
            numericLevel.Value = 0;
            numericVolume.Value = 0;
         
        }


    }
}
