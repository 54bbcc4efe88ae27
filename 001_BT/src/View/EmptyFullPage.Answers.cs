/*
 * Decodes replies from a Bluetooth sensor that arrive as hex text. The two characters at offset 10
 * select the reply type, and the payload starts at offset 12. Telemetry and settings replies write
 * into the shared device object. Acknowledgements of write commands set a message, which is shown
 * in one alert at the end. Some replies enqueue follow-up commands on device.CommandQueueCache, so
 * a calibration table or a full refresh is assembled over several calls. Password popups are
 * pushed and popped here, with isPasswordValidationPageOpen keeping at most one open.
 */
using System;
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BT.Class;
using Syncfusion.XlsIO;
using ClosedXML.Excel;
using Syncfusion.XForms.ProgressBar;

namespace BT.View
{
    public partial class EmptyFullPage : ContentPage
    {
        /// <summary>
        /// Handles one received string. Any exception inside the try, such as a Substring past the
        /// end of a short reply, is caught and silently ends handling, so the alert is skipped too.
        /// </summary>
        async void RececiveCallBack(string v)
        {
            try
            {
                // Null or empty input is ignored. A string shorter than 12 characters makes the
                // next Substring throw into the catch.
                if (string.IsNullOrEmpty(v)) return;
                var receciveHex = v.Substring(10, 2);
                string message = "";
                string SuccessMessage = "Successful operation.";
                string FailMessage = "Operation failure.";
                // Most acknowledgement cases treat "00" at offset 12 as success and anything else
                // as failure.
                switch (receciveHex)
                {
                    case "20":
                        string receciveData = v.Substring(12);
                        string mac6 = receciveData.Substring(0, 2);
                        string mac5 = receciveData.Substring(2, 2);
                        string mac4 = receciveData.Substring(4, 2);
                        string mac3 = receciveData.Substring(6, 2);
                        string mac2 = receciveData.Substring(8, 2);
                        string mac1 = receciveData.Substring(10, 2);
                        // The six bytes are joined in reverse order, so a payload "AABBCCDDEEFF"
                        // becomes "FF:EE:DD:CC:BB:AA".
                        string mac = mac1 + ":" + mac2 + ":" + mac3 + ":" + mac4 + ":" + mac5 + ":" + mac6;
                        device.Mac= mac;  

                        break;
                    case "21": 
                        // Convert.ToSByte with base 16 reads the byte as two's complement, so "FF"
                        // gives -1.
                        device.Broadcast_data_protocol = Convert.ToSByte(v.Substring(12, 2), 16);  
                        break;
                    case "07":
                        float pcbfreq = MyBluetooth.HexToFloat(v.Substring(12, 8));
                        // A zero or negative decoded frequency is dropped, leaving PCB_Frequency
                        // unchanged, and no log upload happens.
                        if (pcbfreq > 0)
                        {
                            device.PCB_Frequency = $"{pcbfreq:F0}";
                            UploadBLELog();
                        }

                        break;
                    case "14":
                        // The first word is hundredths of a volt, so "04B0" (1200) is shown as
                        // "12.00V".
                        UInt16 voltage = Convert.ToUInt16(v.Substring(12, 4), 16);
                        device.Voltage = $"{voltage / 100f:f2}V";
                        // Parsed as a signed 16-bit value in eighths of a degree: "00C8" (200)
                        // gives 25.00 and "FFF8" (-8) gives -1.00.
                        device.Temperature = Convert.ToInt16(v.Substring(16, 4), 16) * 0.125;
                        device.Temp = $"{device.Temperature:f2} ℃";
                        // The version byte is divided by ten, so "0F" (15) is shown as "V1.5".
                        device.version_number = Convert.ToInt16(v.Substring(20, 2), 16) / 10.0;
                       var  version_type = Convert.ToInt16(v.Substring(22, 2), 16);

                        device.Version = $"V{device.version_number}";
                        // 这里对温度 满频率，空频率，实时频率，当前体积，时间这些进行更新
                        device.FrequencyFull= MyBluetooth.HexToFloat(v.Substring(24, 8)).ToString("F0");
                        device.FrequencyEmpty =MyBluetooth.HexToFloat(v.Substring(32, 8)).ToString("F0");
                        // The live frequency is kept as a float so it can go to the percentage
                        // calculation and the log without parsing the display string back.
                        float frequency = MyBluetooth.HexToFloat(v.Substring(40, 8));
                        device.Frequency = $"{frequency:F0}";
                        // Both strings were just set by ToString("F0") above. The parse round-trip
                        // means the percentage uses the rounded whole-number values, not the raw
                        // floats.
                        if(!string.IsNullOrEmpty(device.FrequencyEmpty) && !string.IsNullOrEmpty(device.FrequencyFull))
                        {
                            var kE = float.Parse(device.FrequencyEmpty);
                            var kF = float.Parse(device.FrequencyFull);
                        double percentage = new PercentageCalculator().CalculatePercentage(frequency, kE, kF);
                            device.FuelPer = percentage;
                        }
                        // Formatting to three decimals and parsing back rounds Volume to three
                        // places before it is displayed and logged.
                        device.Volume = double.Parse(MyBluetooth.HexToFloat(v.Substring(48, 8)).ToString("F3"));
                        device.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        device.Fuel = $"{device.Volume} {(device.FuelType.Length > 0 ? device.FuelType : "")}";
                        // A log row is added only while logging is on and the logging view is
                        // open. Its UpdateTime is parsed from the Time string set just above.
                        if(device.IsDisplayLogging&& device.IsLogging) //判断正在记录，并且记录界面打开
                        {
                            device.DataLoggingView.Add(new DataLogging() { Frequency = frequency.ToString("F3"),Temperature= device.Temperature,Volume = device.Volume , UpdateTime= DateTime.Parse(device.Time) });
                        }
                        UploadBLELog();
                        break;
                    case "15":
                        // CalibrationIndex 0 marks the first page of a calibration read. Only then
                        // are the tables and the running maxima reset, so later pages append to
                        // them.
                        if(device.CalibrationIndex==0)
                        {
                            device.CalibrationView.Clear();
                            device.InputCalibrationDataView.Clear();
                            device.MaxCalibrationData = new InputCalibrationData(); 
                        }
                        bool success = false;
                        string calibrationPoint = v.Substring(12);
                        int kvv = 0;// "57.400000C8091D01000000000000"
                        // Each calibration record is 16 hex characters: 8 for volume, 4 for level
                        // and 4 for fixed volume. A remainder of 3 to 15 characters makes
                        // Substring(0, 16) throw into the catch.
                        while (calibrationPoint.Length > 2)
                        {
                            string calibrationInfo = calibrationPoint.Substring(0, 16);
                           InputCalibrationData keyValuePair = new InputCalibrationData 
                            { 
                                Index = device.InputCalibrationDataView.Count + 1,
                                Volume = float.Parse(MyBluetooth.HexToFloat(calibrationInfo.Substring(0, 8)).ToString("F3")),
                                Level = Convert.ToInt32(MyBluetooth.ReverseHex(calibrationInfo.Substring(8, 4)), 16),
                                FixVolume = Convert.ToInt32(MyBluetooth.ReverseHex(calibrationInfo.Substring(12, 4)), 16) };
                            // MaxCalibrationData tracks the largest volume, level and fixed volume
                            // seen across all pages of this read, each field independently.
                            if (keyValuePair.Volume> device.MaxCalibrationData.Volume)
                            {
                                device.MaxCalibrationData.Volume= keyValuePair.Volume;
                            }
                            if (keyValuePair.Level > device.MaxCalibrationData.Level)
                            {
                                device.MaxCalibrationData.Level = keyValuePair.Level;
                            }
                            if (keyValuePair.FixVolume > device.MaxCalibrationData.FixVolume)
                            {
                                device.MaxCalibrationData.FixVolume = keyValuePair.FixVolume;
                            }
                            // Index is the current count plus one, so it only advances when a
                            // record is kept. The first record is always kept; later ones only
                            // when their volume is positive.
                            if (keyValuePair.Index == 1 || keyValuePair.Volume>0) 
                            {
                                device.CalibrationView.Add(new Calibration() { Level = keyValuePair.Level, Volume = keyValuePair.Volume });
                                device.InputCalibrationDataView.Add(keyValuePair);
                            }
                            // On the first page, the very first record skips the end check below.
                            // An all-zero first record therefore does not end the read.
                            if(device.CalibrationIndex == 0 && kvv == 0)
                            {
                                kvv++;
                                calibrationPoint = calibrationPoint.Substring(16);
                                continue;
                            }
                            // The read ends at the 100th kept record or at an all-zero record. The
                            // calibration page is then redrawn and IsLoadCalibration is set.
                            if (keyValuePair.Index == 100 || (keyValuePair.Volume == 0 && keyValuePair.Level== 0 && keyValuePair.FixVolume == 0))
                            {
                                success = true;
                                var ba = FindCalibPage("Calibration");
                                if (ba != null)
                                {
                                    ba.InitiCharts();
                                    ba.InitiGrid();
                                    ba.IsLoading(true);
                                }  
                                device.IsLoadCalibration = true;
                                break;
                            }
                            calibrationPoint = calibrationPoint.Substring(16);

                        }
                        // If this page held no terminator, the next page is requested with the
                        // index advanced by ten and sent as two hex digits (0 becomes "0A", 10
                        // becomes "14"). The same handler processes that reply.
                        if(success == false)
                        {
                            device.CalibrationIndex += 10;
                            byte[] data0 = BluetoothTarget.CreateCommandBytes(device, CommandType.GetCalibrationData.GetDescription(), device.CalibrationIndex.ToString("X2"));
                            device.CommandQueueCache.Enqueue(data0);
                        }

                        break;
                    case "16":
                        // A successful write sets IsSendCalibrationData. The success alert and
                        // loading update appear only once CalibrationDataQueueCache is empty;
                        // while records remain queued, no message is set.
                        if (v.Substring(12,2) == "00")
                        {
                            device.IsSendCalibrationData = true;
                            if(device.CalibrationDataQueueCache.Count <=0)
                            {
                                message = SuccessMessage;
                                CalibrationPage calibrationPage1 = FindCalibPage("Calibration");
                                if (calibrationPage1 != null)
                                {
                                    
                                    calibrationPage1.IsLoading(true);
                                }
                            } 
                        }
                        else
                        {
                            message = FailMessage;
                        }
                        break;
                    case "13":
                        // On success, NewPassword becomes the stored password and the open popup
                        // is closed.
                        message = v.Substring(12, 2) == "00" ? "Password changed successfully." : "Failed to change password. Please try again.";
                        if (v.Substring(12, 2) == "00")
                        {
                            device.Password = device.NewPassword;
                            await PopupNavigation.Instance.PopAsync();
                        }
                        break;
                    case "1B":
                        string fuelvolum = v.Substring(12, 8);
                        // The decoded value is stored with three decimals and passed to the
                        // calibration page when one is found.
                        device.FuelVolume = MyBluetooth.HexToFloat(fuelvolum).ToString("F3");
                        CalibrationPage calibrationPage = FindCalibPage("Calibration");
                        calibrationPage?.UpdateFixVolume(device.FuelVolume);
                        break;
                    case "12":
                        // Password check reply. Success queues an All request to refresh every
                        // value, marks the password as correct and closes the validation popup if
                        // one is open.
                        if (v.Substring(12, 2) == "00")
                        { 
                            Console.WriteLine("PASSWORD OK");
                            device.CommandQueueCache.Enqueue(Class.BluetoothTarget.CreateCommandBytes(device, Class.CommandType.All.GetDescription()));
                            device.PasswordCorrect = true;  
                            device.IsCheckPassword = true;
                            device.Password = device.NewPassword;
                            if (isPasswordValidationPageOpen)
                            {
                                await PopupNavigation.Instance.PopAsync();
                                isPasswordValidationPageOpen = false;
                            }
                        }
                        else
                        { 
                            device.PasswordCorrect = false;
                            device.IsCheckPassword = false;
                            // The flag stops repeated failure replies from stacking several
                            // validation popups.
                            if (isPasswordValidationPageOpen == false)
                            {
                                isPasswordValidationPageOpen = true;
                                await PopupNavigation.Instance.PushAsync(new PasswordValidationPage(device));
                            }
                        }
                       break;
                    case "03":
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        if (v.Substring(12, 2) == "00")
                        { 
                            device.FuelId = device.NewFuelId;
                            // The ID is formatted as six hex digits split into byte pairs: 1193046
                            // gives "123456", then "12 3456", then "12 34 56".
                            device.FuelIdHex = Convert.ToInt32(device.NewFuelId).ToString("X6").Insert(2, " ").Insert(5, " "); 
                            device.Title = $"SN:{device.FuelId} HEX:{device.FuelIdHex}";
                            device.GeneralTitle =$"{device.FuelId}";
                            await PopupNavigation.Instance.PopAsync();
                        }
                        break;
                    case "02":
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        // The sensor is disconnected whether this reply reports success or
                        // failure.
                        DisconnectBluetoothSensor();
                        break;
                    case "01":
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        
                        if (v.Substring(12, 2) == "00")
                        { 
                            // After a successful reply, a set Restart_manually flag is only
                            // cleared and the link stays up; otherwise the sensor is disconnected.
                            if (device.Restart_manually)
                            {
                                device.Restart_manually = false;
                            }
                            else
                            {
                                DisconnectBluetoothSensor();
                            }
                        }  
                        break;
                    case "04":
                        // This acknowledgement only produces the alert text.
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        break;
                    case "10":
                        // These settings acknowledgements queue an All request on success so the
                        // shown values are read back from the sensor.
                        if (v.Substring(12, 2) == "00")
                        {
                            device.CommandQueueCache.Enqueue(Class.BluetoothTarget.CreateCommandBytes(device, Class.CommandType.All.GetDescription()));
                        }
       
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        break;
                    case "11":
                        // Same pattern as the case above: an All request is queued on success,
                        // then the alert text is set.
                        if (v.Substring(12, 2) == "00")
                        {
                            device.CommandQueueCache.Enqueue(Class.BluetoothTarget.CreateCommandBytes(device, Class.CommandType.All.GetDescription()));
                        } 
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        break;
                    case "0F":
                        message = v.Substring(12, 2) == "00" ? SuccessMessage : FailMessage;
                        // A success here also queues an All request before the alert is shown.
                        if (v.Substring(12, 2) == "00")
                        {
                            device.CommandQueueCache.Enqueue(Class.BluetoothTarget.CreateCommandBytes(device, Class.CommandType.All.GetDescription()));
                        }
                        break;
                    case "0E":
                        message = v.Substring(12,2)=="00"? SuccessMessage: FailMessage;
                        // The last of the acknowledgements that trigger a full refresh when the
                        // write succeeded.
                        if (v.Substring(12, 2) == "00")
                        {
                            device.CommandQueueCache.Enqueue(Class.BluetoothTarget.CreateCommandBytes(device, Class.CommandType.All.GetDescription()));
                        }
                        break;
                    case "0D":
                        // 获取设备当前广播间隔和时间
                        device.BroadcastInterval = Convert.ToUInt16(v.Substring(12, 2), 16);

                        // 获取自检状态
                        byte selfCheckStatus = Convert.ToByte(v.Substring(14, 2), 16);
                        // Any non-zero self-check byte sets LEDStatus to true.
                        switch (selfCheckStatus)
                        {
                            case 0x00:
                                device.LEDStatus = false;
                                break;
                            default:
                                device.LEDStatus = true;
                                break;
                        }

                        // 获取重启计数
                        UInt16 RunningTime = Convert.ToUInt16(v.Substring(16, 2), 16);
                        // Any non-zero restart count sets RestartWork to true.
                        switch (RunningTime)
                        {
                            case 0x00:
                                device.RestartWork = false;
                                break;
                            default:
                                device.RestartWork = true;
                                break;
                        }
                        // 获取发射功率
                        int transmitPower = Convert.ToInt32(v.Substring(18, 2), 16);
                        // Convert.ToInt32 yields 0 to 255, so the sign is applied by hand: "F4"
                        // (244) becomes -12 dBm.
                        if ((transmitPower & 0x80) != 0) // 检查最高位是否为 1
                        {
                            transmitPower -= 256;
                        }
                        device.TransmittingPower = (sbyte)transmitPower;
                        // 获取空频率数据
                        string emptyFreqHex = v.Substring(20, 8);
                        // 获取满频率数据
                        string fullFreqHex = v.Substring(28, 8);
                        device.FrequencyEmpty = MyBluetooth.HexToFloat(emptyFreqHex).ToString("F0");
                        device.FrequencyFull = MyBluetooth.HexToFloat(fullFreqHex).ToString("F0");

                        // The output mode byte follows the two 8-character frequency fields, which
                        // end at offset 36.
                        device.OutputMode = Convert.ToByte(v.Substring(36, 2), 16);
                        device.FuelTypeScalc = device.OutputMode == 0;
                        device.FuelTypeLevel = device.OutputMode == 1;
                        device.FuelTypeVolume = device.OutputMode == 2;
                        // Modes 0, 1 and 2 set the unit suffix used in the Fuel text. Any other
                        // value leaves FuelType unchanged while all three mode flags become false.
                        switch (device.OutputMode)
                        {
                            case 0x00:
                                device.FuelType = "";
                                break;
                            case 0x01:
                                device.FuelType = "mm";
                                break;
                            case 0x02:
                                device.FuelType = "L";
                                break;
                        }

                        break;
                   default:
                        break;
                }
                
                // One alert is shown per reply, only when a case set a message; telemetry cases
                // leave it empty.
                if(!string.IsNullOrEmpty(message))
                    await DisplayAlert("Information", message, "OK");
                message = null;
            } catch (Exception e) { }
           
        }
    }
}
