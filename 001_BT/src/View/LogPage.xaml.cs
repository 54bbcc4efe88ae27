/*
 * Shows a device's logged readings as a data grid and as a two-axis spline chart, and lets the
 * user export the grid to Excel, clear the log and switch logging on or off. The grid and both
 * chart series all read the same DataLoggings collection, so a record's index means the same thing
 * in every view. A CollectionChanged handler rescales both Y axes on each add or remove and, when
 * Autoscroll is on, scrolls the grid to the newest row. The page keeps device.IsDisplayLogging
 * true while it is showing and false while it is hidden or exporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Specialized;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfDataGrid.XForms.Exporting;

using Syncfusion.SfChart.XForms;
using Syncfusion.SfNumericUpDown.XForms;
using BT.Class;
using Xamarin.Essentials;
using System.IO;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogPage : ContentPage
    {
        public readonly BLEDevice device;
        /// <summary>
        /// The device is also the binding context, so XAML bindings on this page read its
        /// properties directly.
        /// </summary>
        public LogPage(BLEDevice device)
        {
            InitializeComponent();
            this.device = device;
            this.BindingContext = device;

            // The grid is bound to the live collection rather than a copy, so rows appear as
            // readings are logged.
            sfDataGridLoggingData.ItemsSource = device.DataLoggingView.DataLoggings;

            sfDataGridLoggingData.GridStyle = new Class.Dark();
            sfDataGridLoggingData.GridStyle.GetHeaderBackgroundColor();
            // Must run after device is assigned, because the chart setup reads
            // device.DataLoggingView and subscribes to its collection.
            InitiCharts();

        }

        public void InitiCharts()
        {
            #region SfChart
            // The category X axis shows each record's UpdateTime as a label, and Shift keeps the
            // first and last labels inside the plot area.
            sfChartLoging.PrimaryAxis = new CategoryAxis()
            {
                LabelRotationAngle = 0,
                EdgeLabelsDrawingMode = EdgeLabelsDrawingMode.Shift,
                AxisLineStyle = new ChartLineStyle() { StrokeColor = Color.White },
                Title = new ChartAxisTitle() { TextColor = Color.White },
                LabelStyle = new ChartAxisLabelStyle() { LabelFormat = "", TextColor = Color.White, LabelsPosition = AxisElementPosition.Outside },
                TrackballLabelTemplate = new DataTemplate(() =>
                {
                    Label label = new Label
                    {
                        WidthRequest = 0,
                        HeightRequest = 0,
                        Text = ""
                    };
                    return label;
                }),
                ShowMajorGridLines = true,
                ShowTrackballInfo = true,
            };

            sfChartLoging.PrimaryAxis.TrackballLabelStyle.BackgroundColor = Color.Transparent;
            sfChartLoging.PrimaryAxis.TrackballLabelStyle.BorderColor = Color.Transparent;
            sfChartLoging.ChartBehaviors.Add(new ChartTooltipBehavior()
            {
                BorderWidth = 2,
                TextColor = Color.White
            });

            // Trackball and selection both put the same summary text into the primary axis title.
            sfChartLoging.TrackballCreated += FuelCharts_TrackballCreated;
            sfChartLoging.Legend = new ChartLegend();
            sfChartLoging.SelectionChanged += FuelCharts_SelectionChanged;
            sfChartLoging.LegendItemClicked += FuelCharts_LegendItemClicked;

            #region 頻率座標軸
            // The Minimum 1000, Maximum 20000 and Interval 1000 set here only hold until the first
            // add or remove, when the collection handler replaces them with values taken from the
            // data.
            var YAxis_Frequency = new NumericalAxis
            {

                LabelStyle = new ChartAxisLabelStyle
                {
                    TextColor = Color.White
                },
                Title = new ChartAxisTitle()
                {
                    Text = "Frequency(Hz)",
                    TextColor = Color.White,
                    Margin = 1
                },

                Minimum = 1000,
                Maximum = 20000,
                Interval = 1000 //固定間隔
            };
            #endregion

            // Each series binds by property name, so DataLogging must expose UpdateTime, Frequency
            // and Temperature under exactly these names.
            var freqSeries = new SplineSeries
            {
                XBindingPath = "UpdateTime",
                YBindingPath = "Frequency",
                Label = "Frequency",
                Color = Color.White,
                EnableTooltip = true,
                YAxis = YAxis_Frequency,
                ItemsSource = device.DataLoggingView.DataLoggings,
                EnableDataPointSelection = true,
                LegendIcon = ChartLegendIcon.Circle,
                SplineType = SplineType.Cardinal
            };

            #region 溫度座標軸
            // OpposedPosition puts the temperature scale on the right side, so the two Y axes do
            // not overlap.
            var YAxis_Temperature = new NumericalAxis
            {
                LabelStyle = new ChartAxisLabelStyle
                {
                    TextColor = Color.Red
                },
                Title = new ChartAxisTitle()
                {
                    Text = "Temperature(℃)",
                    TextColor = Color.Red,
                    Margin = 1
                },
                OpposedPosition = true,
                Minimum = -40,
                Maximum = 110,
                Interval = 20,//固定間隔
                ShowMajorGridLines = false
            };
            #endregion

            var TemperatureSeries = new SplineSeries
            {
                XBindingPath = "UpdateTime",
                YBindingPath = "Temperature",
                Label = "Temperature",
                Color = Color.Red,
                EnableTooltip = true,
                YAxis = YAxis_Temperature,
                ItemsSource = device.DataLoggingView.DataLoggings,
                EnableDataPointSelection = true,
                LegendIcon = ChartLegendIcon.Circle,
                SplineType = SplineType.Cardinal
            };

            DataTemplate tooltipDataTemplateCurrency = new DataTemplate(() =>
            {
                StackLayout stack = new StackLayout() { Orientation = StackOrientation.Vertical };

                Label lab = new Label();
                Label lab2 = new Label();
                lab.Text = "Temperature:";
                lab.TextColor = Color.White;
                lab2.TextColor = Color.White;
                lab2.SetBinding(Label.TextProperty, "Frequency");

                stack.Children.Add(lab);
                stack.Children.Add(lab2);

                return stack;
            });

            sfChartLoging.Series.Add(freqSeries);    //添加图表元素进入SfChartControl
            sfChartLoging.Series.Add(TemperatureSeries);    //添加图表元素进入SfChartControl
            #endregion

            sfChartLoging.TranslateTo(0, 0, 250);
            // Only Add and Remove rescale the axes; other actions such as Reset or Replace leave
            // them unchanged.
            device.DataLoggingView.DataLoggings.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs e) =>
              {
                  if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove)
                  {
                      // Frequency is stored as text and parsed on every change, so each record's
                      // Frequency must be a parseable number. The whole collection is scanned each
                      // time, so rescaling costs grows with the log size.
                      var minFreq = device.DataLoggingView.DataLoggings.Min(item => double.Parse(item.Frequency));
                      var maxFreq = device.DataLoggingView.DataLoggings.Max(item => double.Parse(item.Frequency));
                      // The span is split into about ten ticks; for example, readings from 1000 to
                      // 2000 Hz give an interval of 100.
                      var interval = (maxFreq - minFreq) / 10;

                      // The int casts drop fractions, so 1000.9 Hz becomes a minimum of 1000.
                      YAxis_Frequency.Minimum = (int)minFreq;
                      YAxis_Frequency.Maximum = (int)maxFreq;
                      YAxis_Frequency.Interval = (int)interval;

                      var minTemp = device.DataLoggingView.DataLoggings.Min(item => item.Temperature);
                      var maxTemp = device.DataLoggingView.DataLoggings.Max(item => item.Temperature);
                      interval = (maxTemp - minTemp) / 10;

                      // Temperature gets a 5-degree margin on each side; for example, readings
                      // from 10 to 60 give an axis of 5 to 65 with an interval of 5.
                      YAxis_Temperature.Minimum = (int)minTemp - 5;
                      YAxis_Temperature.Maximum = (int)maxTemp + 5;
                      YAxis_Temperature.Interval = (int)interval;
                  }

                  // Rescaling above runs whether or not Autoscroll is on; only the grid scrolling
                  // below depends on it.
                  if (!device.Autoscroll) return;
                  if (e.Action == NotifyCollectionChangedAction.Add)
                  {
                      // Scrolls so that the last record, the one just added, sits at the top of
                      // the visible grid, with animation.
                      sfDataGridLoggingData.ScrollToRowIndex((sfDataGridLoggingData.View.Records.Count - 1), true, ScrollToPosition.Start);
                  }
              };
        }

        void FuelCharts_LegendItemClicked(object sender, ChartLegendItemClickedEventArgs e)
        {
            // Clicking a legend entry toggles whether that series is visible.
            e.LegendItem.Series.IsVisible = !e.LegendItem.Series.IsVisible;
        }

        void FuelCharts_SelectionChanged(object sender, ChartSelectionEventArgs e)
        {
            try
            {
                // Because both series share the same source, the selected point index on either
                // series maps to the same record. A bad index throws, and the catch below only
                // writes it to the console.
                DataLogging dataLogging = device.DataLoggingView.DataLoggings[e.SelectedDataPointIndex];
                sfChartLoging.PrimaryAxis.Title.Text = $"{dataLogging.UpdateTime} : {dataLogging.Frequency} Hz ; {dataLogging.Volume} {device.FuelType}; {dataLogging.Temperature} ℃;";
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        void FuelCharts_TrackballCreated(object sender, ChartTrackballCreatedEventArgs e)
        {
            try
            {
                // Only the first point under the trackball is used to build the title text.
                DataLogging dataLogging = (DataLogging)e.ChartPointsInfo[0].DataPoint;
                sfChartLoging.PrimaryAxis.Title.Text = $"{dataLogging.UpdateTime} : {dataLogging.Frequency} Hz ; {dataLogging.Volume} {device.FuelType}; {dataLogging.Temperature} ℃;";
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        void FuelCharts_SeriesRendered(object sender, EventArgs e)
        {
            sfChartLoging.RotateTo(90, 250);//旋轉 or 移動

            // Width and height are swapped and the rectangle is centred on the old bounds, so the
            // chart fits the same space after its 90-degree turn. For example, a 400x800 chart
            // gets laid out at 800x400 with x = -200 and y = 200.
            var w = sfChartLoging.Height;
            var h = sfChartLoging.Width;
            var x = (sfChartLoging.Width - w) / 2;
            var y = (sfChartLoging.Height - h) / 2;
            sfChartLoging.Layout(new Rectangle(x, y, w, h));
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Navigation is pushed on the main thread with animation, opening the fuel chart page
            // for the same device.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PushAsync(new FuelChartPage(device), true);
            });
        }

        async void ExportExcel_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Display logging is turned off, and a 200 ms delay passes before the grid is
                // read. The finally block turns it back on whether the export succeeds or fails.
                device.IsDisplayLogging = false;
                await Task.Delay(200);
                DataGridExcelExportingController exportingController = new DataGridExcelExportingController();
                DataGridExcelExportingOption option = new DataGridExcelExportingOption();
                // The DisplayTime column is left out of the exported sheet.
                option.ExcludedColumns = new List<string>() { "DisplayTime" };

                using (var excelEngine = exportingController.ExportToExcel(sfDataGridLoggingData, option))
                {
                    var workbook = excelEngine.Excel.Workbooks[0];
                    using(var stream = new MemoryStream())
                    {
                        // The workbook is saved into memory and then handed on. The file name and
                        // MIME type go to the platform's ISave implementation, which is resolved
                        // through DependencyService.
                        workbook.SaveAs(stream);
                        workbook.Close();
                        excelEngine.Dispose();

                        await DependencyService.Get<ISave>().SaveAndView("DataLogging.xlsx", "application/msexcel", stream);
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Warning", "Error occurred during Excel file export." + ex.Message, "OK");
            }
            finally
            {
                device.IsDisplayLogging = true;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled, so it does not close this
            // page.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Records this page's title as the device's current page, so the device can tell which
            // page is showing.
            device.CurrentPageName = this.Title;
            device.IsDisplayLogging = true;
        }

        protected override void OnDisappearing()
        {            
            base.OnDisappearing();
            device.IsDisplayLogging = false;
        }

        private void ClearLogging_Clicked(object sender, EventArgs e)
        {
            // Clearing goes through DataLoggingView rather than the collection directly. The axis
            // rescale depends on which CollectionChanged actions this raises.
            device.DataLoggingView.Clear();
        }

        void SfSwitch_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (device == null)
                return;

            // IsOn is nullable, and GetValueOrDefault treats null as off, so logging is stopped in
            // that case.
            var sfSwitch = (Syncfusion.XForms.Buttons.SfSwitch)sender;
            if (sfSwitch.IsOn.GetValueOrDefault())
                device.IsLogging = true;
            else
                device.IsLogging = false;
        }
    }
}
