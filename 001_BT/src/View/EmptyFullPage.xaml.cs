/*
 * Drives one connected BLE sensor from a Xamarin.Forms page: it finds the notify and write
 * characteristics, sends the device password, and runs a background loop that polls the sensor,
 * drains queued commands and OTA chunks, and shows the connection state in the title when the link
 * drops. The button handlers only put commands into device.CommandQueueCache, and the loop later
 * writes them out in order. Incoming notifications arrive in NotifyCharachrer_ValueUpdated, which
 * sends valid packets to RececiveCallBack on the main thread and passes all other bytes to the OTA
 * updater. The token source and task are static, so they are shared across instances of this page.
 * The Back button stops the loop, disconnects and pops to the root page.
 */
using BT.Class;
using BT.ViewModels;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.XlsIO;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class EmptyFullPage : ContentPage
  {
    /// <summary>
    /// The scan loop checks this flag so it does not resend VerifyPassword while a password popup
    /// is showing. The Popped handler in the constructor clears it.
    /// </summary>
    bool isPasswordValidationPageOpen = false;
    BLEDevice device = null;
    /// <summary>
    /// These fields are static and shared by every instance of this page, so StartScanTask on a new
    /// page cancels the loop of any earlier page.
    /// </summary>
    static CancellationTokenSource _cancellationTokenSource;
    static Task _scanTask;
    WebServiceViewModel _webServiceViewModel;
    /// <summary>
    /// Holds the notify characteristic whose ValueUpdated is subscribed. InitializeCharacteristic
    /// uses it to unsubscribe before subscribing again, so the handler never fires twice for one
    /// packet.
    /// </summary>
    ICharacteristic characteristic_receive;
    public EmptyFullPage(BLEDevice device)
    {
      InitializeComponent();
      _webServiceViewModel = new WebServiceViewModel();
      var appResources = Application.Current.Resources;
      this.device = device;
      // Resets the save colour to the primary colour. UploadBLELog switches it to PrimaryGradient
      // after a successful upload.
      this.device.SaveOkBackColor = (Color)appResources["PrimaryColor"];

      BindingContext = device;
      // Subscribes to the global popup service, so the flag clears whenever any
      // PasswordValidationPage popup closes.
      Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped += (sender, e) =>
      {
        if (e.Page is PasswordValidationPage)
        {
          isPasswordValidationPageOpen = false;
        }
      };

      // The loop starts at construction rather than in OnAppearing, so it runs while this page
      // stays on the navigation stack.
      StartScanTask();
    }

    public void StartScanTask()
    {
      // Cancels and disposes the previous source before replacing it. The old loop sees the
      // cancellation at its next while check and exits.
      _cancellationTokenSource?.Cancel();
      _cancellationTokenSource?.Dispose();
      _cancellationTokenSource = new CancellationTokenSource();
      CancellationToken token = _cancellationTokenSource.Token;
      // The token is also passed to Task.Run, so a token cancelled before the task starts stops
      // the task from running at all.
      _scanTask = Task.Run(() => ScanThreadMethod(token), token);
    }

    public void StopScanTask()
    {
      // Blocks until the loop returns. Back_Clicked calls this through Task.Run, so the UI thread
      // is not held by the Wait.
      _cancellationTokenSource?.Cancel();
      try
      {
        // The loop's delays take no token, so it usually ends normally. An AggregateException
        // arises only when the task was cancelled before it started, and the filter accepts only
        // that case.
        _scanTask?.Wait();
        Console.WriteLine("Task was cancelled.");
      }
      catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
      {
        Console.WriteLine("Task was cancelled. Error");
      }
    }

    private async Task ScanThreadMethod(CancellationToken token)
    {
      device.StopScanThread = false;
      var checkPasswordValidationTime = DateTime.Now;
      var scanTime = DateTime.MinValue;
      var caliTime = DateTime.MinValue;
      // A null Characteristic means discovery has not been done for this device, so the
      // characteristics are found first and the password is sent once.
      if (device.Characteristic == null)
      {
        await InitializeCharacteristic(device.BleDevice);
        VerifyPassword();
      }
      while (!token.IsCancellationRequested)
      {
        try
        {
          // Until the password is accepted, each iteration only waits and skips all command
          // traffic. Example: the first check is at time t, and at about t+6.2 s the password is
          // sent again unless a popup is open.
          if (!device.PasswordCorrect)
          {
            await Task.Delay(200);
            if (checkPasswordValidationTime.AddSeconds(6) < DateTime.Now)// 每6秒試一次，直到密碼正確或離開此頁面
            {
              checkPasswordValidationTime = DateTime.Now;
              if (!isPasswordValidationPageOpen)
                VerifyPassword();
            }
            continue;
          }
          // CurrentPageName is set from Title in OnAppearing. While it is "Calibration",
          // Read0To5000 is sent on the first pass and then every 300 s.
          if (device.CurrentPageName == "Calibration")
          {

            if (caliTime == DateTime.MinValue || caliTime.AddSeconds(300) < DateTime.Now)
            {
              await Task.Delay(100);
              if (device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
              {
                byte[] cmd_bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.Read0To5000.GetDescription());
                await device.Characteristic.WriteAsync(cmd_bytes);
                Console.WriteLine("Command Calibration:" + BitConverter.ToString(cmd_bytes).Replace("-", ""));
              }
              else
              {
                Device.BeginInvokeOnMainThread(() =>
                {
                  SetTitle(string.Format("{0}", device.BleDevice.State));
                  GeneralTitle.TextColor = Color.Red;
                });
              }
              // The timestamp is updated even when the device is disconnected, so the next attempt
              // also waits the full 300 s.
              caliTime = DateTime.Now;
            }
          }

          try
          {
            // Clears the flag first and moves one calibration entry per set, so each further entry
            // needs the flag set again.
            if (device.IsSendCalibrationData)
            {
              device.IsSendCalibrationData = false;
              if (device.CalibrationDataQueueCache.Count > 0)
              {
                device.CommandQueueCache.Enqueue(device.CalibrationDataQueueCache.Dequeue());
              }
            }
            // Each non-empty command waits 200 ms before it is written. Commands dequeued while
            // the device is disconnected are dropped, not requeued, and zero-length entries are
            // discarded.
            while (device.CommandQueueCache.Count > 0)
            {
              byte[] cmd_bytes = device.CommandQueueCache.Dequeue();
              if (cmd_bytes.Length >= 1)
              {
                await Task.Delay(200);
                if (device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
                {
                  await device.Characteristic.WriteAsync(cmd_bytes);
                  Console.WriteLine("Send Command Hex: " + BitConverter.ToString(cmd_bytes).Replace("-", ""));
                }
              }
            }
            // Send gets the OTA queue and the Bootloader page from the navigation tree, or null
            // when there is none. Whatever is in the queue afterwards is written back-to-back with
            // no delay, and dropped while disconnected.
            device.otaUpdater.Send(device.OTAQueueCache, FindOTAPage());
            while (device.OTAQueueCache.Count > 0)
            {
              byte[] ota_bytes = device.OTAQueueCache.Dequeue();
              if (device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
                await device.Characteristic.WriteAsync(ota_bytes);
            }
          }
          catch (InvalidOperationException ioe)
          {
            // Queue.Dequeue throws InvalidOperationException on an empty queue. Catching it here
            // lets the auto-poll step below still run in this iteration.
            Console.WriteLine(ioe.Message);
          }


          // StopAutoCommand is set by the ID-modify buttons and cleared in OnAppearing. Otherwise
          // GetData goes out every 2 s plus the 100 ms delay.
          if (!device.StopAutoCommand)
          {
            if (scanTime == DateTime.MinValue || scanTime.AddSeconds(2) < DateTime.Now)
            {
              await Task.Delay(100);
              if (device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
              {
                // The MAC and frequency reads are only queued, not written here. They go out in
                // the next iteration's queue drain, about 200 ms later, and repeat every 2 s until
                // the fields are filled.
                if (String.IsNullOrEmpty(device.Mac))
                {
                  device.CommandQueueCache.Enqueue(BluetoothTarget.CreateCommandBytes(device, CommandType.ReadMacAddress.GetDescription()));
                }
                if (String.IsNullOrEmpty(device.PCB_Frequency))
                {
                  device.CommandQueueCache.Enqueue(BluetoothTarget.CreateCommandBytes(device, CommandType.Read_PCS_FREQ.GetDescription()));
                }
                byte[] cmd_bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.GetData.GetDescription());
                await device.Characteristic.WriteAsync(cmd_bytes);
                Console.WriteLine("GetData Command Hex: " + BitConverter.ToString(cmd_bytes).Replace("-", ""));
                // The state is checked again after the write, because the link can drop during
                // WriteAsync. The white title marks this case, while red marks a link already
                // down.
                if (device.BleDevice.State != DeviceState.Connected)
                {
                  Device.BeginInvokeOnMainThread(() =>
                  {
                    SetTitle(string.Format("{0}", device.BleDevice.State));
                    GeneralTitle.TextColor = Color.White;
                  });


                }
              }
              else
              {
                Device.BeginInvokeOnMainThread(() =>
                {
                  SetTitle(string.Format("{0}", device.BleDevice.State));
                  GeneralTitle.TextColor = Color.Red;
                });
              }
              scanTime = DateTime.Now;
            }
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex.Message);
        }
        // Paces the loop at 200 ms. Because no delay takes the token, cancellation is seen within
        // about one iteration.
        await Task.Delay(200);
      }
    }



    private async void UploadBLELog()
    {
      // The log is uploaded only for debug devices. A null reply or any reply other than type
      // "0001" with "success" leaves the colour unchanged.
      if (device.IsDebug == false)
        return;
      var apiData = await _webServiceViewModel.UploadBLE_Log(device);

      if (apiData == null) return;
      if (apiData.Type == "0001" && apiData.Message == "success")
      {
        var appResources = Application.Current.Resources;
        device.SaveOkBackColor = (Color)appResources["PrimaryGradient"];
      }
    }

    /// <summary>
    /// Disconnects, clears Characteristic so the loop's writes are skipped, then reconnects by
    /// device Id with a 60-second limit. A TaskCanceledException shows an alert; any other
    /// exception is swallowed by the outer catch.
    /// </summary>
    private async void ReconnectBle()
    {
      try
      {
        Guid ble_grid = device.BleDevice.Id;
        IAdapter adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
        await adapter.DisconnectDeviceAsync(device.BleDevice);
        Console.WriteLine("BLE Disconnect");
        this.device.Characteristic = null;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
          device.BleDevice = await adapter.ConnectToKnownDeviceAsync(ble_grid, cancellationToken: cts.Token);
          Console.WriteLine("BLE Connected");
        }
        catch (TaskCanceledException)
        {
          await DisplayAlert("Connection Exception", "Connection failed, please reconnect.", "OK");
          return;
        }
      }
      catch { }

    }

    /// <summary>
    /// This runs on the BLE callback thread. Packets that pass IsPacketValid go to the main thread
    /// as a hex string, while all other bytes go raw to the OTA updater on this thread.
    /// </summary>
    void NotifyCharachrer_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
    {
      try
      {
        byte[] bytes = e.Characteristic.Value;
        string str = MyBluetooth.ByteToHex(bytes);

        Console.WriteLine($"Answer:{DateTime.Now:HH:mm:ss:ffff}:{str}");
        if (BluetoothTarget.IsPacketValid(bytes))
        {
          Device.BeginInvokeOnMainThread(() =>
          {
            FormatCommandResponse(str);
          });


        }
        else
        {
          device.otaUpdater.Receive(bytes, device.OTAQueueCache, FindOTAPage());
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error in NotifyCharachrer_ValueUpdated: " + ex.Message);
      }
    }



    /// <summary>
    /// There is no await, so RececiveCallBack runs synchronously on the main-thread callback that
    /// calls this.
    /// </summary>
    public async void FormatCommandResponse(string str)
    {
      RececiveCallBack(str);
    }

    /// <summary>
    /// Walks up the Parent chain to the NavigationMainPage, then takes the first child with the
    /// given Title. It returns null if there is no such ancestor, no child with that title, or a
    /// child of another type.
    /// </summary>
    private BootLoaderPage FindOTAPage(string title = "Bootloader")
    {
      Element current = this.Parent;
      while (current != null && !(current is NavigationMainPage))
      {
        current = current.Parent;
      }

      if (current is NavigationMainPage navPage)
      {
        BootLoaderPage foundPage = navPage.Children
            .FirstOrDefault(p => p.Title == title) as BootLoaderPage;

        if (foundPage != null)
        {
          return foundPage;
        }
      }

      return null;
    }
    /// <summary>
    /// Same walk as FindOTAPage, but it looks for the calibration child page.
    /// </summary>
    private CalibrationPage FindCalibPage(string title = "Calibration")
    {
      Element current = this.Parent;
      while (current != null && !(current is NavigationMainPage))
      {
        current = current.Parent;
      }

      if (current is NavigationMainPage navPage)
      {
        CalibrationPage foundPage = navPage.Children
            .FirstOrDefault(p => p.Title == title) as CalibrationPage;

        if (foundPage != null)
        {
          return foundPage;
        }
      }

      return null;
    }
    /// <summary>
    /// Each of the first eight password characters goes through Convert.ToInt32(string) and is
    /// formatted as two hex digits, so "12345678" becomes "01 02 03 04 05 06 07 08". A shorter or
    /// non-numeric password throws, the empty catch swallows it, and nothing is sent.
    /// </summary>
    public void VerifyPassword()
    {
      try
      {
        string pass = string.Format("{0} {1} {2} {3} {4} {5} {6} {7}",
              Convert.ToInt32(device.Password.Substring(0, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(1, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(2, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(3, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(4, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(5, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(6, 1)).ToString("x2"),
              Convert.ToInt32(device.Password.Substring(7, 1)).ToString("x2"));
        // NewPassword is set to the password being sent before the write goes out.
        device.NewPassword = device.Password;
        byte[] write_bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.VerifyPassword.GetDescription(), pass);

        if (device.BleDevice != null && device.BleDevice.State == DeviceState.Connected && device.Characteristic != null)
        {
          // The write is not awaited, so write errors do not reach the catch below.
          device.Characteristic.WriteAsync(write_bytes);
        }
        else if (device.BleDevice.State == DeviceState.Disconnected)
        {
          Device.BeginInvokeOnMainThread(() =>
          {
            SetTitle(string.Format("{0}", device.BleDevice.State));
            GeneralTitle.TextColor = Color.Red;
          });

        }
      }
      catch (Exception ex)
      {
      }

    }

    /// <summary>
    /// Writes the text into both GeneralTitle and DeviceName, so the name display shows the
    /// connection state text too.
    /// </summary>
    private void SetTitle(string title)
    {
      device.GeneralTitle = title;
      device.DeviceName = title;
    }

    /// <summary>
    /// Returns before disabling the button when the password is not checked. Otherwise the button
    /// stays disabled during the confirmation, and the command is only queued for the scan loop to
    /// send.
    /// </summary>
    private async void SetEmpty_Clicked(object sender, EventArgs e)
    {
      if (device.IsCheckPassword == false)
        return;
      ((Button)sender).IsEnabled = false;

      bool shouldRefresh = await DisplayAlert("Warning", "Are you sure you want to set empty fuel ?", "Yes", "No");
      if (shouldRefresh)
      {
        byte[] cmd_bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.SetEmpty.GetDescription());
        device.CommandQueueCache.Enqueue(cmd_bytes);
      }
      ((Button)sender).IsEnabled = true;
    }

    /// <summary>
    /// Works like SetEmpty_Clicked, but queues SetFull.
    /// </summary>
    private async void SetFull_Clicked(object sender, EventArgs e)
    {
      if (device.IsCheckPassword == false)
        return;
      ((Button)sender).IsEnabled = false;
      bool shouldRefresh = await DisplayAlert("Warning", "Are you sure you want to set it to full ?", "Yes", "No");
      if (shouldRefresh)
      {
        byte[] cmd_bytes = BluetoothTarget.CreateCommandBytes(device, CommandType.SetFull.GetDescription());
        device.CommandQueueCache.Enqueue(cmd_bytes);
      }
      ((Button)sender).IsEnabled = true;
    }



    /// <summary>
    /// StopScanTask blocks on Wait, so it runs on a pool thread. The loop has fully stopped before
    /// the disconnect and the pop to root.
    /// </summary>
    private async void Back_Clicked(object sender, EventArgs e)
    {

      Button btnBack = (Button)sender;
      btnBack.IsEnabled = false;
      try
      {
        if (await DisplayAlert("Disconnect", string.Format("Do you want to disconnect {0} and go back ?", device.DeviceName), "Disconnect", "No"))
        {
          device.StopScanThread = true;
          await Task.Run(StopScanTask);
          DisconnectBluetoothSensor();
        }
      }
      finally
      {
        btnBack.IsEnabled = true;
      }



    }

    /// <summary>
    /// Disconnects only a connected device, but pops to the root in every case, on the main thread.
    /// </summary>
    public async void DisconnectBluetoothSensor()
    {
      if (device != null && device.BleDevice.State == DeviceState.Connected)
      {
        await Plugin.BLE.CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device.BleDevice);
      }

      Device.BeginInvokeOnMainThread(() =>
      {
        Navigation.PopToRootAsync();
      });
    }


    /// <summary>
    /// Compares characteristics by the value GetFirstValue returns for the upper-cased UUID. A
    /// notifying "FFF2" match becomes the receive characteristic, and a writable "FFF1" match
    /// becomes device.Characteristic; a later match replaces an earlier one. An error is logged and
    /// can leave only part of this set.
    /// </summary>
    public async Task InitializeCharacteristic(IDevice connectedDevice)
    {
      if (connectedDevice == null)
      {
        Console.WriteLine("Connected device is null.");
        return;
      }
      try
      {
        var servicesReadOnlyList = await connectedDevice.GetServicesAsync();
        if (servicesReadOnlyList == null || servicesReadOnlyList.Count == 0)
        {
          Console.WriteLine("No services found.");
          return;
        }
        // Removes the old subscription first, so running this again does not double the
        // ValueUpdated calls.
        if (characteristic_receive != null)
        {
          characteristic_receive.ValueUpdated -= NotifyCharachrer_ValueUpdated;
          characteristic_receive = null;
        }

        foreach (var service in servicesReadOnlyList)
        {
          var characteristicsReadOnlyList = await service.GetCharacteristicsAsync();
          if (characteristicsReadOnlyList == null || characteristicsReadOnlyList.Count == 0)
          {
            Console.WriteLine("No characteristics found.");
            continue;
          }

          foreach (var characteristic in characteristicsReadOnlyList)
          {
            string id = device.GetFirstValue(characteristic.Id.ToString().ToUpper(), '-');
            Console.WriteLine($"Event: {characteristic.Properties}; {id}");
            if (id.Contains("FFF2") && characteristic.Properties.HasFlag(CharacteristicPropertyType.Notify))
            {

              // Fetches the characteristic again by its Id from the service, then subscribes and
              // starts notifications. The continue skips the FFF1 check for this characteristic.
              characteristic_receive = await service.GetCharacteristicAsync(characteristic.Id);// FFF2
              if (characteristic_receive != null)
              {
                characteristic_receive.ValueUpdated += NotifyCharachrer_ValueUpdated;
                await characteristic_receive.StartUpdatesAsync();
                continue;
              }
            }

            if (id.Contains("FFF1") && characteristic.CanWrite)//FFF1
            {
              device.Characteristic = characteristic;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error in InitializeCharacteristic: " + ex.Message);
      }
    }

    /// <summary>
    /// Copies the label text with its colons. Neither call is awaited, so the alert can show before
    /// the copy completes.
    /// </summary>
    private void OnMacLabelTapped(object sender, EventArgs e)
    {
      string macText = BleMacAddress.Text;
      if (!string.IsNullOrEmpty(macText))
      {
        // Copy to clipboard

        Clipboard.SetTextAsync(macText);

        // Show confirmation message
        DisplayAlert("Copied", "MAC address copied to clipboard!", "OK");
      }
    }
    /// <summary>
    /// Removes the colons before copying, so "AA:BB" becomes "AABB".
    /// </summary>
    private async void OnCopyButtonClicked(object sender, EventArgs e)
    {
      string macText = BleMacAddress.Text;
      if (!string.IsNullOrEmpty(macText))
      {
        // Use Xamarin.Essentials to set the text to the clipboard
        await Clipboard.SetTextAsync(macText.Replace(":", ""));

        // Notify the user that the text has been copied
        await DisplayAlert("Copied", "MAC address copied to clipboard!", "OK");
      }
    }

    /// <summary>
    /// Sends the password again when it is not checked; that write is not awaited. It then pauses
    /// the 2-second polling before opening the popup, and OnAppearing turns polling back on.
    /// </summary>
    private async void ModifyFuelId_Clicked(object sender, EventArgs e)
    {

      var button = (Button)sender;
      button.IsEnabled = false;
      try
      {
        if (!device.IsCheckPassword)
        {
          VerifyPassword();
        }
        device.StopAutoCommand = true;
        await this.OpenModifyIDPageAsync();

      }
      catch (Exception ex)
      {
        await DisplayAlert("Error", "An error occurred while modifying the fuel ID.", "OK");
      }
      finally
      {
        button.IsEnabled = true;
      }
    }

    /// <summary>
    /// Pushes the popup only when the popup service instance exists, and shows an error alert
    /// otherwise.
    /// </summary>
    private async Task OpenModifyIDPageAsync()
    {
      if (Rg.Plugins.Popup.Services.PopupNavigation.Instance != null)
        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new ModifyFuelIdPopupPage(device));
      else
        await DisplayAlert("Error", "Popup navigation is not available.", "OK");

    }

    /// <summary>
    /// Turns off the hardware back key, so leaving the page goes through Back_Clicked, which stops
    /// the loop and disconnects.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
      // 返回 true 禁用實體 back 鍵
      return true;
    }

    /// <summary>
    /// Turns polling back on, records this page's Title for the loop's calibration branch, and
    /// queues a GetBroadcastProtocol request. Any exception here is swallowed.
    /// </summary>
    protected override void OnAppearing()
    {

      try
      {
        device.StopAutoCommand = false;
        device.CurrentPageName = this.Title;
        device.CommandQueueCache.Enqueue(BluetoothTarget.CreateCommandBytes(device, CommandType.GetBroadcastProtocol.GetDescription()));
      }
      catch { }
    }

    /// <summary>
    /// Same steps as ModifyFuelId_Clicked: send the password if needed, pause polling, then open
    /// the fuel-ID popup.
    /// </summary>
    private async void SetID_Clicked(object sender, EventArgs e)
    {
      var button = (Button)sender;
      button.IsEnabled = false;
      try
      {
        if (!device.IsCheckPassword)
        {
          VerifyPassword();
        }
        device.StopAutoCommand = true;
        await this.OpenModifyIDPageAsync();

      }
      catch (Exception ex)
      {
        await DisplayAlert("Error", "An error occurred while modifying the fuel ID.", "OK");
      }
      finally
      {
        button.IsEnabled = true;
      }
    }
  }
}
