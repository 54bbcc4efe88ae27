/*
 * Builds a plain-text summary of one BLEDevice's settings and calibration table in a
 * StringBuilder, encodes it as UTF-8 and hands it to the ISave service that DependencyService
 * resolves, which writes the file and opens it. Numeric settings are turned into names where it
 * can: the broadcast protocol through the device's protocol collection, and the output mode
 * through a fixed array. Where no name is found, the raw number is written instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BT.Class;
using Xamarin.Forms;

namespace BT.Print
{
    /// <summary>
    /// The sensor's settings as a text file.
    /// </summary>
    public class SelectConfig
    {
        private readonly BLEDevice device;

        public SelectConfig(BLEDevice device)
        {
            this.device = device;
        }

        public async Task SaveConfigAsync()
        {
            string[] outputModes = { "0-5000", "Level (mm)", "Volume (L)" };
            // Looks for the entry whose Volume equals the device's protocol number; this is null
            // when the collection is null or nothing matches, and then the protocol line shows the
            // number.
            var protocol = device.BluetoothBroadcastDataProtocolCollection?.FirstOrDefault(p => p.Volume == device.Broadcast_data_protocol);
            var text = new StringBuilder();
            text.AppendLine($"SN: {device.FuelId}");
            text.AppendLine($"ID (HEX): {device.FuelIdHex}");
            text.AppendLine($"MAC: {device.Mac}");
            text.AppendLine($"Version: {device.Version}");
            text.AppendLine($"Broadcast interval: {device.BroadcastInterval}");
            text.AppendLine($"Transmitting power: {device.TransmittingPower} dBm");
            text.AppendLine($"Broadcast data protocol: {protocol?.Name ?? device.Broadcast_data_protocol.ToString()}");
            // Modes 0 to 2 get their names; a higher mode, such as 3, is written as its number.
            text.AppendLine($"Output mode: {(device.OutputMode < outputModes.Length ? outputModes[device.OutputMode] : device.OutputMode.ToString())}");
            text.AppendLine($"LED: {(device.LEDStatus ? "On" : "Off")}");
            text.AppendLine($"Restart work: {(device.RestartWork ? "On" : "Off")}");
            text.AppendLine($"Empty frequency: {device.FrequencyEmpty}");
            text.AppendLine($"Full frequency: {device.FrequencyFull}");
            text.AppendLine($"PCB frequency: {device.PCB_Frequency}");
            foreach (var point in device.InputCalibrationDataView.InputCalibrationDatas)
            {
                text.AppendLine($"Calibration {point.Index}: {point.FixVolume}, {point.Level} mm, {point.Volume} L");
            }
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())))
            {
                // The SN and the local time down to the second go into the name, so exports made
                // in different seconds don't overwrite each other in the app's data folder.
                await DependencyService.Get<ISave>().SaveAndView($"Config_{device.FuelId}_{DateTime.Now:yyyyMMdd_HHmmss}.txt", "text/plain", stream);
            }
        }
    }
}
