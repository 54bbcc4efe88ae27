/*
 * Shows a device's calibration table in a grid and as a volume-to-level spline chart, and moves
 * that table between the app, the sensor and Excel files. The table lives on the shared BLEDevice:
 * InputCalibrationDataView feeds the grid and the upload, CalibrationView feeds the chart, and
 * MaxCalibrationData sets the chart's axis limits through UpdateXYData. Saving packs the rows into
 * fixed ten-row write commands on the device's calibration queue. Loading from the sensor only
 * enqueues a read command when the page appears. Import clears the table and then rebuilds it in
 * step with the chart.
 */
using BT.Class;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View;

public partial class CalibrationPage : ContentPage
{
    /// <summary>
    /// Shared with the popup and with BLE code; also the page's binding context.
    /// </summary>
    public readonly BLEDevice device;
    /// <summary>
    /// Created on the first Add tap and reused after that, so ClearAllData can reset the same popup
    /// instance.
    /// </summary>
    private CalibrationDataInputPopupPage? calibrationDataInputPopupPage;
    /// <summary>
    /// InitiCharts replaces both axis instances, and UpdateXYData writes to whichever instances the
    /// fields hold at the time.
    /// </summary>
    private Syncfusion.SfChart.XForms.NumericalAxis xAxis = new Syncfusion.SfChart.XForms.NumericalAxis();
    private Syncfusion.SfChart.XForms.NumericalAxis yAxis = new Syncfusion.SfChart.XForms.NumericalAxis();
    public CalibrationPage(BLEDevice device)
    {
        InitializeComponent();
        this.device = device;
        BindingContext = this.device;
    }
    public void InitiGrid()
    {
        // The grid is bound directly to the device's input collection, so edits through the views
        // show up without a refresh.
        sfDataGridInputCalibrationData.GridStyle = new Dark();
        sfDataGridInputCalibrationData.GridStyle.GetHeaderBackgroundColor();
        sfDataGridInputCalibrationData.ItemsSource = device.InputCalibrationDataView.InputCalibrationDatas;
        sfDataGridInputCalibrationData.AllowSwiping = true;
    }
    public void UpdateXYData()
    {

        if (device.MaxCalibrationData.Volume > 0)
        {
            // Leaves 10% headroom above the largest point; for example, a max volume of 200 L
            // gives an axis maximum of 220.
            xAxis.Maximum = device.MaxCalibrationData.Volume + (device.MaxCalibrationData.Volume * 0.1);
        }
        else
        {
            // With no positive maximum (for example, after ClearAllData resets the max record),
            // the maximum is set to 0.
            xAxis.Maximum = 0;
        }

        if (device.MaxCalibrationData.Level > 0)
        {
            yAxis.Maximum = device.MaxCalibrationData.Level + (device.MaxCalibrationData.Level * 0.1);
        }
        else
        {
            yAxis.Maximum = 0;
        }
    }
    public void InitiCharts()
    {
        var Charts = sfChartCalibration;
        // This category axis is replaced by the numerical xAxis below, so only the numerical axis
        // stays on the chart.
        Charts.PrimaryAxis = new Syncfusion.SfChart.XForms.CategoryAxis
        {
            LabelRotationAngle = 0,
            EdgeLabelsDrawingMode = Syncfusion.SfChart.XForms.EdgeLabelsDrawingMode.Shift,
            LabelStyle = new Syncfusion.SfChart.XForms.ChartAxisLabelStyle()
            {
                LabelFormat = "",
                LabelsPosition = Syncfusion.SfChart.XForms.AxisElementPosition.Outside,
            },
            TrackballLabelTemplate = new DataTemplate(() =>
            {
                // A zero-size empty label keeps the trackball from drawing a label for this axis.
                var label = new Label();
                label.WidthRequest = 0;
                label.HeightRequest = 0;
                label.Text = "";
                return label;
            }),
            ShowMajorGridLines = true,
            ShowTrackballInfo = true,
        };
        xAxis = new Syncfusion.SfChart.XForms.NumericalAxis()
        {
            Title = new Syncfusion.SfChart.XForms.ChartAxisTitle()
            {
                Text = "Volume (L)",
                TextColor = Color.White,
                FontSize = 12,
                Margin = 1
            },
            LabelStyle = new Syncfusion.SfChart.XForms.ChartAxisLabelStyle() { TextColor = Color.White },
            TickPosition = Syncfusion.SfChart.XForms.AxisElementPosition.Outside,
            PolarAngle = Syncfusion.SfChart.XForms.ChartPolarAngle.Rotate180,
            LabelRotationAngle = 0,
            Minimum = 0,
            ShowMajorGridLines = true,
            EdgeLabelsDrawingMode = Syncfusion.SfChart.XForms.EdgeLabelsDrawingMode.Shift
        };
        sfChartCalibration.PrimaryAxis = xAxis;
        sfChartCalibration.PrimaryAxis.TrackballLabelStyle.BackgroundColor = Color.Transparent;
        sfChartCalibration.PrimaryAxis.TrackballLabelStyle.BorderColor = Color.Transparent;
        yAxis = new Syncfusion.SfChart.XForms.NumericalAxis()
        {
            LabelStyle = new Syncfusion.SfChart.XForms.ChartAxisLabelStyle() { TextColor = Color.White },
            Title = new Syncfusion.SfChart.XForms.ChartAxisTitle()
            {
                Text = "Level (mm)",
                TextColor = Color.White,
                FontSize = 12,
                Margin = 1
            },
            Minimum = 0,
        };
        // Runs after both axes exist, so the new instances, not the field initialisers, get the
        // 110% maxima.
        UpdateXYData();
        // Plots Volume on the primary axis against Level on yAxis; the chart follows
        // CalibrationView, not the grid's collection.
        var chartSplinesoftedgeColumn = new Syncfusion.SfChart.XForms.SplineAreaSeries()
        {
            XBindingPath = "Volume",
            YBindingPath = "Level",
            Color = Color.FromHex("52a4c5"),
            EnableTooltip = true,
            YAxis = yAxis,
            ItemsSource = device.CalibrationView.CalibrationData,
            EnableDataPointSelection = true,
            LegendIcon = Syncfusion.SfChart.XForms.ChartLegendIcon.SeriesType,
            SplineType = Syncfusion.SfChart.XForms.SplineType.Cardinal,
            Opacity = 0.5,
            StrokeColor = Color.FromHex("52a4c5"),
        };

        Charts.Series.Add(chartSplinesoftedgeColumn);
    }
    private async void Save_Clicked(object sender, EventArgs e)
    {

        var btn = sender as Button;

        if (btn != null)
        {
            // Disabled for the whole save so a second tap can't rebuild the queue while it is
            // being filled.
            btn.IsEnabled = false;
        }
        await SaveToSensor();
        if (btn != null)
        {
            btn.IsEnabled = true;
        }
    }

    private async Task SaveToSensor()
    {
        try
        {
            IsLoading(true);
            int group_index = 0;
            int min = 0;
            int max = 10;
            string inputHex = "";
            // The queue is emptied and the send flag lowered before rebuilding; the flag is raised
            // again only once at least one command is queued.
            this.device.CalibrationDataQueueCache.Clear();
            device.IsSendCalibrationData = false;
            foreach (var s in device.InputCalibrationDataView.InputCalibrationDatas)
            {
                try
                {
                    // Each row becomes 8 bytes: the float volume as four byte pairs, then level
                    // and fix volume as 16-bit values written low byte first (the hex string
                    // "01F4" becomes "F4 01").
                    string new_hex_volume = MyBluetooth.FloatToHex(s.Volume, 8, reverse: true);
                    string new_hex_l = Convert.ToInt32(s.Level).ToString("X4");
                    string new_hex_fix = Convert.ToInt32(s.FixVolume).ToString("X4");

                    // A full group of ten rows is flushed before the eleventh row is added. The
                    // payload begins with the group's first row index as two hex digits: 00, 0A,
                    // 14 and so on.
                    if (group_index == max)
                    {
                        var commandBytes = BluetoothTarget.CreateCommandBytes(device, CommandType.WriteCalibrationData.GetDescription(),
                                                                              min.ToString("X2") + " " + inputHex.Trim());
                        device.CalibrationDataQueueCache.Enqueue(commandBytes);
                        group_index = 0;
                        inputHex = "";
                        min += 10;
                    }

                    inputHex += $"{new_hex_volume.Substring(0, 2)} {new_hex_volume.Substring(2, 2)} {new_hex_volume.Substring(4, 2)} {new_hex_volume.Substring(6, 2)} " +
                               $"{new_hex_l.Substring(2, 2)} {new_hex_l.Substring(0, 2)} {new_hex_fix.Substring(2, 2)} {new_hex_fix.Substring(0, 2)} ";

                    group_index++;
                }
                catch (Exception ex)
                {
                    // A row that fails to convert is reported and skipped without advancing
                    // group_index, so later rows close the gap.
                    await DisplayAlert("Warning", ex.Message ?? "", "OK");
                }
            }

            if (!string.IsNullOrEmpty(inputHex))
            {
                // The last group is padded with all-zero rows to ten entries; for example, 23 rows
                // give commands at 00, 0A and 14, and the last holds 3 real rows and 7 empty ones.
                for (int i = group_index; i < max; i++)
                {
                    inputHex += "00 00 00 00 00 00 00 00 ";
                    group_index++;
                }
                var commandBytes = BluetoothTarget.CreateCommandBytes(device, CommandType.WriteCalibrationData.GetDescription(),
                                                                      min.ToString("X2") + " " + inputHex.Trim());
                device.CalibrationDataQueueCache.Enqueue(commandBytes);
                group_index = 0;
                min = 0;
                inputHex = "";
            }

            // An empty table queues nothing and leaves the send flag false.
            if (device.CalibrationDataQueueCache.Count > 0)
            {
                device.IsSendCalibrationData = true;
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Warning", ex.Message ?? "", "OK");
        }


    }
    public void IsLoading(bool load)
    {
    }
    private async void Clear_Clicked(object sender, EventArgs e)
    {

        var btn = sender as Button;

        if (btn != null)
        {
            // Stays disabled while the confirmation dialog is open.
            btn.IsEnabled = false;
        }
        bool answer = await DisplayAlert("Calibration Data", "Are you sure you want to delete all calibration records?", "Yes", "No");
        if (answer)
        {
            ClearAllData();
        }
        if (btn != null)
        {
            btn.IsEnabled = true;
        }
    }
    private void ClearAllData()
    {
        // Grid data, chart data and the max record are reset together so later imports and popup
        // entries start from zero.
        device.InputCalibrationDataView.Clear();
        device.CalibrationView.Clear();
        device.MaxCalibrationData = new InputCalibrationData();
        if (calibrationDataInputPopupPage != null)
        {
            // Only needed if the popup has been opened; otherwise it will be created fresh on the
            // next Add.
            calibrationDataInputPopupPage.SetNumberMinVolume();
            calibrationDataInputPopupPage.ResetVolume(0);
        }
    }

    private async void Add_Clicked(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }
        if (PopupNavigation.Instance.PopupStack.Count > 0)
        {
            // Any popup already open is closed first so at most one popup is on the stack.
            await Navigation.PopAllPopupAsync();
        }
        if (calibrationDataInputPopupPage == null)
        {
            calibrationDataInputPopupPage = new CalibrationDataInputPopupPage(device, this);
        }
        // Refreshed before every push because the table may have changed since the popup was last
        // shown.
        calibrationDataInputPopupPage.SetNumberMinVolume();
        await PopupNavigation.Instance.PushAsync(calibrationDataInputPopupPage);
        if (sender is Button button2)
        {
            button2.IsEnabled = true;
        }
    }
    private async void CalibrationDgv_GridDoubleTapped(object sender, Syncfusion.SfDataGrid.XForms.GridDoubleTappedEventArgs e)
    {
        if (!(e.RowData is InputCalibrationData inputCalibrationData))
            return;
        bool answer = await DisplayAlert("Calibration Data", $"Are you sure you want to delete the calibration data.{inputCalibrationData.FixVolume},{inputCalibrationData.Level}(mm),{inputCalibrationData.Volume}(L)", "Yes", "No");
        if (answer)
        {
            // A new Calibration with the row's level and volume is passed, so the chart point is
            // removed only if CalibrationView.Remove matches entries by those values.
            device.CalibrationView.Remove(new Calibration() { Level = inputCalibrationData.Level, Volume = inputCalibrationData.Volume });
            device.InputCalibrationDataView.Remove(inputCalibrationData);
        }
    }
    public void UpdateFixVolume(string value)
    {
        FixData0To5000.Text = "Calibration Input Data " + value;
    }
    protected override void OnAppearing()
    {
        try
        {
            device.CurrentPageName = this.Title;
            // Pauses the device's automatic commands while this page is shown; OnDisappearing
            // resumes them.
            this.device.StopAutoCommand = true;

            if (device.IsLoadCalibration == false)
            {
                // Requests the calibration block chosen by CalibrationIndex, as two hex digits,
                // only while IsLoadCalibration is false.
                var commandBytes = BluetoothTarget.CreateCommandBytes(device, CommandType.GetCalibrationData.GetDescription(), device.CalibrationIndex.ToString("X2"));
                device.CommandQueueCache.Enqueue(commandBytes);
                IsLoading(true);
            }

        }
        catch { }
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        this.device.StopAutoCommand = false;
    }
    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back button, so it does not pop this page.
        return true;
    }


    private async void ExporttoExcel_Clicked(object sender, EventArgs e)
    {
        await ExportExcel();
    }
    private async Task ExportExcel()
    {
        try
        {
            IsLoading(true);
            // 创建 Excel 工作簿
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Sheet1");

            // The column order here (fix volume, level, volume, serial number) is the one
            // ImportExcel reads back.
            worksheet.Cell("A1").Value = "Data(0-5000)";
            worksheet.Cell("B1").Value = "Level(mm)";
            worksheet.Cell("C1").Value = "Volume(L)";
            worksheet.Cell("D1").Value = "SN";
            worksheet.Row(1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            worksheet.Row(1).Style.Font.Bold = true;

            int rowIndex = 2;
            foreach (var item in device.InputCalibrationDataView.InputCalibrationDatas)
            {
                try
                {
                    worksheet.Cell(rowIndex, 1).Value = item.FixVolume;
                    worksheet.Cell(rowIndex, 2).Value = item.Level;
                    worksheet.Cell(rowIndex, 3).Value = item.Volume;
                    worksheet.Cell(rowIndex, 4).Value = device.SerialNumber;
                    worksheet.Cell(rowIndex, 1).Style.NumberFormat.Format = "#0";
                    worksheet.Cell(rowIndex, 2).Style.NumberFormat.Format = "#0";
                    worksheet.Cell(rowIndex, 3).Style.NumberFormat.Format = "#,##0.000";
                    rowIndex++;
                }
                catch (Exception ex)
                {
                    // A row that fails is reported and rowIndex is not advanced, so the next item
                    // is written to the same row.
                    await DisplayAlert("Warning", "Error:" + ex.Message, "OK");//Error
                }
            }

            worksheet.Columns().AdjustToContents();

            // 存储 Excel 文件
            using (var memoryStream = new System.IO.MemoryStream())
            {
                workbook.SaveAs(memoryStream);
                // Rewound after SaveAs so the save service reads the workbook from its first byte.
                memoryStream.Position = 0;
                // 存储 Excel 文件
                await DependencyService.Get<ISave>().SaveAndView($"CalibrationData_{device.SerialNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", memoryStream);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Warning", "Error occurred during Excel file export: " + ex.Message, "OK");
        }
        finally
        {
            IsLoading(false);
        }
    }
    private async void ImportExcel_Clicked(object sender, EventArgs e)
    {
        await ImportExcel();
    }

    public async Task ImportExcel()
    {
        try
        {
            IsLoading(true);
            // 选择文件
            var result = await Xamarin.Essentials.FilePicker.PickAsync();
            // Only the extension is checked; a cancelled picker returns null and shows the same
            // error.
            if (result != null && result.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                // 读取 Excel 文件
                using (var stream = await result.OpenReadAsync())
                using (var workbook = new ClosedXML.Excel.XLWorkbook(stream))
                {
                    // Reads only the first worksheet.
                    var worksheet = workbook.Worksheets.Worksheet(1);

                    // 假设表格的开始在第一行和第一列
                    int rowCount = worksheet.RowsUsed().Count();
                    List<InputCalibrationData> inputCalibrationDatas = [];
                    for (int row = 2; row <= rowCount; row++)
                    {
                        // Column D (serial number) is read but not used. A cell that fails to
                        // parse throws to the outer catch before anything is cleared, so the old
                        // table survives a bad file.
                        string cell1_1 = worksheet.Cell(row, 1).GetValue<string>();
                        string cell1_2 = worksheet.Cell(row, 2).GetValue<string>();
                        string cell1_3 = worksheet.Cell(row, 3).GetValue<string>();
                        string cell1_4 = worksheet.Cell(row, 4).GetValue<string>();
                        // Index becomes the 1-based position of the data row: sheet row 2 gives
                        // Index 1.
                        var inputCalibrationData = new InputCalibrationData()
                        {
                            Index = row - 2 + 1,
                            Volume = float.Parse(cell1_3),
                            Level = int.Parse(cell1_2),
                            FixVolume = int.Parse(cell1_1),
                        };
                        inputCalibrationDatas.Add(inputCalibrationData);
                    }

                    // Existing data is cleared only if at least one row was parsed; an empty sheet
                    // keeps the current table.
                    if (inputCalibrationDatas.Count > 0)
                    {
                        ClearAllData();
                    }
                    foreach (var inputCalibrationData in inputCalibrationDatas)
                    {
                        // The first row is always kept, and each later row only if its fix volume,
                        // level and volume are all strictly above the current max. This keeps the
                        // table strictly rising: rows (100,10,1.0), (200,20,2.0), (150,30,3.0)
                        // keep only the first two.
                        if (inputCalibrationData.Index == 1 || (inputCalibrationData.FixVolume > device.MaxCalibrationData.FixVolume && inputCalibrationData.Level > device.MaxCalibrationData.Level && inputCalibrationData.Volume > device.MaxCalibrationData.Volume))
                        {
                            // The max record is updated field by field, so the shared object other
                            // code holds stays the same instance.
                            device.MaxCalibrationData.Index = inputCalibrationData.Index;
                            device.MaxCalibrationData.FixVolume = inputCalibrationData.FixVolume;
                            device.MaxCalibrationData.Level = inputCalibrationData.Level;
                            device.MaxCalibrationData.Volume = inputCalibrationData.Volume;

                            device.InputCalibrationDataView.Add(inputCalibrationData);
                            // Axes are widened as each row is accepted, before its point reaches
                            // the chart.
                            UpdateXYData();
                            device.CalibrationView.Add(new Calibration() { Level = inputCalibrationData.Level, Volume = inputCalibrationData.Volume });
                        }
                    }
                    IsLoading(false);
                    // The count reports the rows kept after filtering, not the rows in the file.
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Success", $"{device.InputCalibrationDataView.Count} rows of calibration table imported successfully.", "OK");
                }
            }
            else
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "Please select a valid Excel file (.xlsx).", "OK");
            }
        }
        catch (Exception ex)
        {
            // Errors from picking, opening, reading or parsing all end here, shown on the app's
            // main page rather than this one.
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "An error occurred while importing the Excel file: " + ex.Message, "OK");
        }
        finally
        {
            IsLoading(false);
        }
    }
}
