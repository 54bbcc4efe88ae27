/*
 * Provides the debug-panel, Excel-export and sort handlers of the main page. initiDebug shows or
 * collapses the debug panel according to the debug flag, and the clear and auto-scroll handlers
 * reset the debug text or store the toggle state. The export writes every device in
 * viewModel.DeviceList to one worksheet and passes the in-memory file to the platform ISave
 * service. Both sort handlers share one ascending flag that flips after each successful sort.
 */
using BT.Class;
using ClosedXML.Excel;
using Rg.Plugins.Popup.Services;
using System;
using System.IO;
using Xamarin.Forms;

namespace BT
{
    public partial class MainPage
    {
        /// <summary>
        /// Setting the height to zero as well as hiding the panel keeps it from taking space when
        /// debug is off.
        /// </summary>
        void initiDebug()
        {
            if (debug)
            {
                this.DebugLayout.IsVisible = true;
                this.DebugLayout.HeightRequest = 350;
            }
            else
            {
                this.DebugLayout.IsVisible = false;
                this.DebugLayout.HeightRequest = 0;
            }
        }
        void OnClearDebugClicked(object sender, EventArgs e)
        {
            _debugBuilder.Clear();
            DebugLabel.Text = string.Empty;
        }
        void OnAutoScrollToggled(object sender, ToggledEventArgs e)
        {
            _autoScroll = e.Value;
        }
        void ExportAllExcel_Clicked(object sender, EventArgs e)
        {
            ExportAllExcel();
        }

        private async void ExportAllExcel()
        {
            try
            {
                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Sheet1");
                worksheet.Cell("A1").Value = "Time";
                worksheet.Cell("B1").Value = "Frequency";
                worksheet.Cell("C1").Value = "Temperature";
                worksheet.Cell("D1").Value = "Voltage";
                worksheet.Cell("E1").Value = "Manufacturer";
                worksheet.Cell("F1").Value = "ID";

                worksheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Row(1).Style.Font.Bold = true;

                // Row 1 holds the headers, so device i goes to row i + 2; the first device lands
                // on row 2.
                for (int i = 0; i < viewModel.DeviceList.Count; i++)
                {
                    BLEDevice device = viewModel.DeviceList[i];

                    // DateTime.Parse throws on an unparseable Time string; the catch below then
                    // shows the message and no file is saved.
                    worksheet.Cell(i + 2, 1).Value = DateTime.Parse(device.Time);
                    worksheet.Cell(i + 2, 2).Value = device.Frequency;
                    worksheet.Cell(i + 2, 3).Value = device.Temp;
                    worksheet.Cell(i + 2, 4).Value = device.Voltage;
                    worksheet.Cell(i + 2, 5).Value = device.Manufacturer;
                    worksheet.Cell(i + 2, 6).Value = device.FuelId.ToString();
                }

                if (Device.RuntimePlatform != "iOS")
                {
                    worksheet.Columns().AdjustToContents(); // 列幅을 自動으로 調整
                }
                using MemoryStream memoryStream = new MemoryStream();



                workbook.SaveAs(memoryStream);
                // SaveAs leaves the stream at its end, so it is rewound for the save service to
                // read the workbook from the start.
                memoryStream.Position = 0;

                // The name carries the current time down to the second, giving 14 digits after
                // BLE_DATA_.
                await DependencyService.Get<ISave>().SaveAndView(
                    $"BLE_DATA_{DateTime.Now:yyyyMMddHHmmss}.xlsx",
                    "application/msexcel",
                    memoryStream);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Warning", "Error occurred during Excel file export: " + ex.Message, "OK");
            }
        }

        private async void SortDevicesBySerialNumber_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Because both sort buttons share ascending, pressing one after the other
                // continues the alternation rather than starting fresh.
                viewModel.SortDevicesBySerialNumber(ascending);
                // The flag flips only when the sort does not throw.
                ascending = !ascending;  //切換排序順序
            }
            catch (Exception ex)
            {
                await DisplayAlert("Warning", ex.Message ?? "", "OK");
            }
        }
        private async void SortDevicesByFrequency_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Each press also inverts begin_save_check_ble_data before sorting.
                if (!begin_save_check_ble_data)
                {
                    begin_save_check_ble_data = true;
                }
                else
                {
                    begin_save_check_ble_data = false;
                }
                viewModel.SortDevicesByFrequency(ascending);
                ascending = !ascending;  //切換排序順序
            }
            catch (Exception ex)
            {
                await DisplayAlert("Warning", ex.Message ?? "", "OK");
            }
        }
    }
}
