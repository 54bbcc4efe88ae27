/*
 * Turns the settings form into six parameter commands for the connected sensor once the user
 * confirms, and queues them on the device's command cache in a fixed order. The code here only
 * enqueues them, building each command from the device, a command-type description and a two-digit
 * hex value. A parse failure stops the remaining steps but leaves any commands already queued in
 * place.
 */
using BT.Class;
using Syncfusion.XForms.Buttons;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    public partial class SettingPage : ContentPage
    {
        //设置传感器参数
        async void Modify(object sender, EventArgs e)
        {
            // Nothing is built or queued unless the user taps Yes.
            if (await DisplayAlert("Warning", "Are you sure you want to modify the parameters ?", "Yes", "No"))
            {
                try
                {
                    //修改广播间隔
                    byte bi = Byte.Parse(BroadcastInterval.Value.ToString());
                    // Byte.Parse throws for values above 255 or for text with a fraction, and that
                    // ends the method in the catch; a value of 10 is sent as "0A".
                    byte[] command = BluetoothTarget.CreateCommandBytes(device, CommandType.SetBroadcastInterval.GetDescription() , bi.ToString("X2"));
                    device.CommandQueueCache.Enqueue(command);

                    //修改广播功率
                    sbyte bp = sbyte.Parse(BluetoothBroadcastPowers.SelectedValue.ToString());
                    // Negative powers format as two's complement, so -4 is sent as "FC".
                    command = BluetoothTarget.CreateCommandBytes(device, CommandType.SetBroadcastPower.GetDescription(), bp.ToString("X2"));
                    device.CommandQueueCache.Enqueue(command);

                    //修改输出模式
                    byte om = (byte)((OutputMode.Children.FirstOrDefault(r => ((SfRadioButton)r).IsChecked.GetValueOrDefault()) as SfRadioButton).TabIndex);
                    // The checked radio button's TabIndex serves as the mode code; if none is
                    // checked, the null result throws and the catch reports it.
                    command = BluetoothTarget.CreateCommandBytes(device,  CommandType.ChangeOutputMode.GetDescription(), om.ToString("X2"));
                    device.CommandQueueCache.Enqueue(command);

                    //修改LED灯
                    int led = LedSOnOffStatus.IsOn == true ? 1 : 0;
                    // A switch that is on is sent as "01" and one that is off as "00".
                    command = BluetoothTarget.CreateCommandBytes(device, CommandType.OpenOrCloseLED.GetDescription(), led.ToString("X2"));
                    device.CommandQueueCache.Enqueue(command);

                    //修改重启保存
                    int restartWork = RestartIsWork.IsOn == true ? 1 : 0;
                    command = BluetoothTarget.CreateCommandBytes(device, CommandType.SetAfterPowerCycle.GetDescription() , restartWork.ToString("X2"));
                    device.CommandQueueCache.Enqueue(command);

                    //修改广播数据协议
                    sbyte bp2 = sbyte.Parse(BluetoothBroadcastDataProtocol.SelectedValue.ToString());
                    // This uses the same signed parse as the power step, so negative protocol
                    // values also format as two's complement.
                    command = BluetoothTarget.CreateCommandBytes(device,  CommandType.SetBroadcastProtocol.GetDescription(), bp2.ToString("X2"));
                    device.CommandQueueCache.Enqueue(command);
                }
                catch (Exception ex)
                {
                    // The finally block then re-enables the triggering button whether the queueing
                    // succeeded or failed.
                    await DisplayAlert("Warning", ex.Message, "Close");
                }
                finally
                { 
                       ((Button)sender).IsEnabled = true;
                }
            }
        }

    }
}
