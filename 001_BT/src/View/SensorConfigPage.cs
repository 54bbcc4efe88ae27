/*
 * Lets the user edit a Bluetooth sensor's configuration through the device's
 * SensorConfigViewModel, which is also the page's binding context. When the page appears it queues
 * a request to read all configuration. Saving first checks the Bluetooth link, the sensor
 * connection and that a sensor read time has been recorded. It then builds write packets from view
 * model values and on-page controls and adds them to the device's CommandQueueCache; the page
 * never sends packets itself.
 */
using System;
using BT.Class;
using BT.ViewModels;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;
using System.Linq;

namespace BT.View
{
    public partial class SensorConfigPage : ContentPage
    {
        private BLEDevice bLEDevice;

        public SensorConfigPage(BLEDevice bLEDevice)
        {
            this.bLEDevice = bLEDevice;
            InitializeComponent();
            // The binding context is set after InitializeComponent, so the XAML bindings resolve
            // against the device's view model.
            BindingContext = this.bLEDevice.SensorConfigViewModel;
        }
        private async void SaveConfigToSensor_Clicked(object sender, EventArgs e)
        {
            if (!bLEDevice.SensorConfigViewModel.BluetoothIsConnected)
            {
                await DisplayAlert("Bluetooth Disconnected", "The Bluetooth connection to the sensor has been lost. Please reconnect to continue", "OK");
                return;
            }
            if (!bLEDevice.SensorConfigViewModel.SensorIsConnected)
            {
                await DisplayAlert("Connection Status", "Sensor is not connected. Please check the connection and try again.", "OK");
                return;
            }
            // A read time still at DateTime.MinValue means no sensor read has been recorded, so
            // saving is refused until one has.
            if (bLEDevice.SensorConfigViewModel.LastReadSensorTime == DateTime.MinValue)
            {
                await DisplayAlert("Warning", "Please connect the sensor first. You can save parameters only after successful connection.", "OK");
                return;
            }
            SaveToSensor();
        }

        private void SaveToSensor()
        {
            SensorConfigViewModel viewModel = bLEDevice.SensorConfigViewModel;
            //save to sensor
            string outputUnit = "00";
            // The first true unit flag wins, and the code stays "00" when no flag is set.
            if (viewModel.FuelUnits)
                outputUnit = "00";
            else if (viewModel.FuelVolume)
                outputUnit = "01";
            else if (viewModel.FuelLevel)
                outputUnit = "02";
            else if (viewModel.FuelVolumePercentage)
                outputUnit = "03";
            // Packets are built only when OutputType is 0; any other type queues nothing.
            if (viewModel.OutputType == 0)
            {
                // Each value is written as hex padded to four digits, and the two bytes are
                // swapped below; for example, 1500 becomes "05DC" and is sent as "DC05".
                string maxFrequency = viewModel.MaxOutputFrequency.ToString("X").PadLeft(4, '0');
                string minFrequency = viewModel.MinOutputFrequency.ToString("X").PadLeft(4, '0');
                string height = viewModel.Height.ToString("X").PadLeft(4, '0');
                // The control value is parsed as a byte and scaled by 1000, so 5 becomes 5000,
                // then "1388", and is sent as "8813".
                string levelMax = (byte.Parse(LevelMaxLabel.Value.ToString()!) * 1000).ToString("X").PadLeft(4, '0');
                string levelMin = (byte.Parse(LevelMinLabel.Value.ToString()!) * 1000).ToString("X").PadLeft(4, '0');
                string fullLevel = viewModel.AutoSetFull.ToString("X").PadLeft(2, '0');
                string calibrationMode = viewModel.AutocalibMode.ToString("X").PadLeft(2, '0');
                // Gives a 16-byte payload: two-byte max frequency, min frequency and height, then
                // the full-level byte and a zero byte, then two-byte max and min levels, then the
                // calibration byte and a zero byte, then a zero byte and the unit byte.
                string outputData = $"{maxFrequency.Substring(2, 2) + maxFrequency.Substring(0, 2)}" +
                                    $"{minFrequency.Substring(2, 2) + minFrequency.Substring(0, 2)}" +
                                    $"{height.Substring(2, 2) + height.Substring(0, 2)}" +
                                    $"{fullLevel + "00"}" +
                                    $"{levelMax.Substring(2, 2) + levelMax.Substring(0, 2)}" +
                                    $"{levelMin.Substring(2, 2) + levelMin.Substring(0, 2)}" +
                                    $"{calibrationMode.Substring(0, 2) + "00"}" +
                                    "00" +
                                    $"{outputUnit}";
                SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();
                // Queues filter time, network address and output signal packets in that order,
                // each as a separate request.
                bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(SensorProtocolHandler.EventType.WriteFiterationTime, new byte[] { byte.Parse(FilterTimeLabel.Value.ToString()!) }, 255));
                bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(SensorProtocolHandler.EventType.WriteNetAddr, new byte[] { byte.Parse(AddressLabel.Value.ToString()!) }, 255));
                bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(SensorProtocolHandler.EventType.WriteOutputSignal, StringToByteArray(outputData), 255));
            }
        }

        public byte[] StringToByteArray(string hex)
        {
            // Turns each pair of hex characters into one byte, so "DC05" becomes {0xDC, 0x05}.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        protected override void OnAppearing()
        {
            // Any failure while queueing the read request is swallowed, so the page still appears.
            try
            {
                SensorProtocolHandler sensorProtocolHandler = new SensorProtocolHandler();
                bLEDevice.CommandQueueCache.Enqueue(sensorProtocolHandler.CreateRequestPacket(SensorProtocolHandler.EventType.ReadAllConfig, null, 255));
            }
            catch { }
        }
    }
}
