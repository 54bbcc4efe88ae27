/*
 * Runs a page that talks to one connected BLE device through a background loop. The constructor
 * binds the page to the device and starts ScanThreadMethod on a pool task. That loop first looks
 * up the write and notify characteristics if none is set, then on each pass drains the device's
 * command queue and, unless auto commands are stopped, writes a polling command every two seconds.
 * Button handlers never write directly; they only enqueue bytes for the loop to send.
 * Notifications arrive in NotifyCharachrer_ValueUpdated. Back_Clicked ends the loop by setting
 * StopScanThread, then disconnects and returns to the root page.
 */
using BT.Class;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothConfiguratorGeneralPage : ContentPage
    {
        /// <summary>
        /// State shared between the UI thread and the background loop: the command queue, stop
        /// flags, write characteristic and title.
        /// </summary>
        private BLEDevice device;
        /// <summary>
        /// Stays null until the first matching notify characteristic is subscribed; the null checks
        /// in InitializeCharacteristic stop a second subscription.
        /// </summary>
        private ICharacteristic characteristic_receive;
        public BluetoothConfiguratorGeneralPage(BLEDevice device)
        {
            InitializeComponent();
            this.device = device;
            BindingContext = device;
            // The flag must be cleared before the loop starts, because an earlier disconnect
            // leaves it true and the loop would exit at once.
            device.StopScanThread = false;
            Task.Run(ScanThreadMethod);
        }

        private async Task ScanThreadMethod()
        {
            // MinValue means no poll has been sent yet, so the first pass polls immediately.
            DateTime scanTime = DateTime.MinValue;
            // A characteristic kept on the device object skips discovery.
            if (device.Characteristic == null)
            {
                await InitializeCharacteristic(device.BleDevice);
            }
            while (!device.StopScanThread)
            {
                try
                {
                    // An InvalidOperationException while draining is only logged, and the pass
                    // continues to the polling step.
                    try
                    {
                        while (device.CommandQueueCache.Count > 0)
                        {
                            byte[] item = device.CommandQueueCache.Dequeue();
                            // Empty arrays are dropped without a delay or a write.
                            if (item.Length >= 1)
                            {
                                // Each queued command waits 200 ms first, which spaces consecutive
                                // writes.
                                await Task.Delay(200);
                                if (device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
                                {
                                    await device.Characteristic.WriteAsync(item);
                                }
                                else
                                {
                                    // The item is already dequeued, so when the device is not
                                    // connected it is discarded and the state is shown in red
                                    // instead.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        SetTitle($"{device.BleDevice.State}");
                                        GeneralTitle.TextColor = Color.Red;
                                    });
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException ex) { Console.WriteLine(ex.Message); }
                    
                    if (!device.StopAutoCommand)
                    {
                        // The poll fires only once strictly more than 2 s have passed. For
                        // example, with polling at T, the check at T+2.0 fails and the next pass,
                        // about 0.2 s later, sends it.
                        if (scanTime == DateTime.MinValue || scanTime.AddSeconds(2) < DateTime.Now)
                        {
                            await Task.Delay(100);
                            scanTime = DateTime.Now;
                            if (device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
                            {
                                var command = BluetoothTarget.CommandBytes("FF", "23", "");
                                await device.Characteristic.WriteAsync(command);
                                Console.WriteLine("Send Command Hex: " + BitConverter.ToString(command).Replace("-", ""));
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    SetTitle($"{device.BleDevice.State}");
                                    GeneralTitle.TextColor = Color.Red;
                                });
                            }
                        }
                    }
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
                // The pause between passes also limits how often the loop checks the stop flag.
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Walks every characteristic of every service and matches on the text GetFirstValue
        /// returns for the upper-cased id. IndexOf is a substring test, and a later match replaces
        /// an earlier write characteristic. An exception is logged and ends discovery early,
        /// keeping whatever was already found.
        /// </summary>
        public async Task InitializeCharacteristic(IDevice connectedDevice)
        {
            try
            {
                var services = await connectedDevice.GetServicesAsync();
                foreach (var service in services)
                {
                    var characteristics = await service.GetCharacteristicsAsync();
                    foreach (var characteristic in characteristics)
                    {
                        var uuid = device.GetFirstValue(characteristic.Id.ToString().ToUpper(), '-');
                        Console.WriteLine($"EVENT:{uuid};{characteristic.Properties}");
                        switch (device.BluetoothType)
                        {
                            case BluetoothTypeEnum.BluetoothConfigurator:
                                // For the configurator type, a writable FFF3 becomes the write
                                // target and FFF1 becomes the notify source.
                                if (uuid.IndexOf("FFF3") != -1 && characteristic.CanWrite)
                                {
                                    device.Characteristic = characteristic;
                                }
                                else if (uuid.IndexOf("FFF1") != -1 && characteristic_receive == null)
                                {
                                    // The handler is attached before StartUpdatesAsync, so no
                                    // value arriving right after updates start goes unhandled.
                                    characteristic_receive = await service.GetCharacteristicAsync(characteristic.Id);
                                    characteristic_receive.ValueUpdated += NotifyCharachrer_ValueUpdated;
                                    await characteristic_receive.StartUpdatesAsync();
                                }
                                break;
                            // For the sensor type, the roles move: FFF1 writes and FFF2 notifies.
                            // The Properties test is exact equality, so FFF2 with any extra
                            // property flag is not subscribed.
                            case BluetoothTypeEnum.BluetoothSensor:
                                if (uuid.IndexOf("FFF1") != -1 && characteristic.CanWrite)
                                {
                                    device.Characteristic = characteristic;
                                }
                                else if (uuid.IndexOf("FFF2") != -1 && characteristic.Properties == CharacteristicPropertyType.Notify && characteristic_receive == null)
                                {
                                    characteristic_receive = await service.GetCharacteristicAsync(characteristic.Id);
                                    characteristic_receive.ValueUpdated += NotifyCharachrer_ValueUpdated;
                                    await characteristic_receive.StartUpdatesAsync();
                                }
                                break;
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in InitializeNotify: " + ex.Message);
                return;
            }
        }

        private void NotifyCharachrer_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            // Runs on the BLE callback. Only packets that pass IsPacketValid are logged as answers
            // and passed on.
            if (e != null && e.Characteristic != null && e.Characteristic.Value != null)
            {
                var value = e.Characteristic.Value;
                string hex = MyBluetooth.ByteToHex(value);
                try
                {
                    if (BluetoothTarget.IsPacketValid(value))
                    {
                        Console.WriteLine("Answer:" + hex);
                        // FormatCommandResponse receives the hex text and runs on the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            FormatCommandResponse(hex);
                        });
                    }
                }
                catch
                {
                    // An exception from validation is logged with the raw hex, and the packet is
                    // dropped.
                    Console.WriteLine("Error Answer:" + hex);
                }
            }
        }


        public void FormatCommandResponse(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
             
            }
        }

        /// <summary>
        /// The title goes through the device object, which is the page's binding context, rather
        /// than through a control.
        /// </summary>
        private void SetTitle(string title)
        {
            device.GeneralTitle = title;
        }


        /// <summary>
        /// Does nothing until the password check has passed. The button stays disabled while the
        /// dialog is open, so repeated taps cannot stack prompts.
        /// </summary>
        async void SetEmpty_Clicked(object sender, System.EventArgs e)
        {
            if (!device.IsCheckPassword)
            {
                return;
            }
            ((Button)sender).IsEnabled = false;
            if (await DisplayAlert("Warning", "Are you sure you want to set empty fuel ?", "Yes", "No"))
            {
                // The command is only queued; the background loop sends it on its next drain.
                var bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.SetEmpty.GetDescription(), "");
                device.CommandQueueCache.Enqueue(bytes);
            }
            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Follows the same pattern as SetEmpty_Clicked: password gate, disabled button, confirm,
        /// then enqueue.
        /// </summary>
        async void SetFull_Clicked(object sender, System.EventArgs e)
        {
            if (!device.IsCheckPassword)
            {
                return;
            }
            ((Button)sender).IsEnabled = false;
            if (await DisplayAlert("Warning", "Are you sure you want to set it to full ?", "Yes", "No"))
            {
                var bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.SetFull.GetDescription(), "");
                device.CommandQueueCache.Enqueue(bytes);
            }
            ((Button)sender).IsEnabled = true;
        }



        private async void Back_Clicked(object sender, EventArgs e)
        {
            var btnBack = (Button)sender;
            btnBack.IsEnabled = false;
            try
            {
                if (await DisplayAlert("Disconnect", $"Do you want to disconnect {device.DeviceName} and go back ?", "Disconnect", "No"))
                {
                    // The stop flag is set first, so the loop exits after its current pass.
                    device.StopScanThread = true;
                    // DisconnectBluetoothSensor is async void, so this call returns before the
                    // disconnect finishes.
                    DisconnectBluetoothSensor();
                }
            }
            finally
            {
                // The finally re-enables the button even if the dialog throws.
                btnBack.IsEnabled = true;
            }
        }

        private async void DisconnectBluetoothSensor()
        {
            await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device.BleDevice);
            // Clearing the characteristic makes the next page's loop run discovery again, and
            // resetting StopAutoCommand turns polling back on.
            device.Characteristic = null;
            device.StopAutoCommand = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                // Navigation runs on the main thread because this continuation may resume
                // elsewhere.
                Navigation.PopToRootAsync();
            });
        }

        /// <summary>
        /// Returning true blocks the hardware back button, so the page can only be left through
        /// Back_Clicked and its disconnect.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
