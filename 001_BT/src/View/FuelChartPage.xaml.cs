/*
 * Plots a device's logged samples as two spline lines on a Syncfusion chart: frequency on a left
 * axis and temperature on an opposed right axis, both read from
 * device.DataLoggingView.DataLoggings and placed along the bottom by UpdateTime. The constructor
 * sets up the category axis, zoom, tooltip and legend and hooks the event handlers, then
 * LoadFuelData adds the two series. Selecting a point or moving the trackball writes that sample's
 * time, frequency, volume with the device's FuelType, and temperature into the bottom axis title.
 * After the series render, the chart is turned 90 degrees and laid out again with width and height
 * swapped. device.IsDisplayLogging is set while the page is visible and cleared when it leaves.
 */
using System;

using Xamarin.Forms;
using Syncfusion.SfChart.XForms;
using BT.Class;

namespace BT.View
{
    public partial class FuelChartPage : ContentPage
    {

        /// <summary>
        /// Read by the selection and trackball handlers for the samples and FuelType, and toggled
        /// by the appearing and disappearing overrides.
        /// </summary>
        public BLEDevice device;
        public FuelChartPage(BLEDevice device)
        {
            InitializeComponent();

            this.device = device;

            // Bindings declared in the page's markup resolve against the device.
            BindingContext = this.device;

            FuelCharts.Title.Text = "TalveRa Fuel Leve Sensor Data Logging";
            FuelCharts.Title.TextColor = Color.Blue;
            // A category axis places each sample at its index in the collection, so points are
            // evenly spaced even when the gaps between UpdateTime values differ.
            FuelCharts.PrimaryAxis = new CategoryAxis()
            {
                LabelRotationAngle = 0,
                EdgeLabelsDrawingMode = EdgeLabelsDrawingMode.Hide,
                LabelStyle = new ChartAxisLabelStyle()
                {
                    LabelFormat = string.Empty,
                    LabelsPosition = AxisElementPosition.Outside
                },

                TrackballLabelTemplate = new DataTemplate(() =>
                {
                    // An empty zero-sized label, together with the transparent style set below,
                    // keeps the trackball from drawing a label on the axis; the sample details
                    // appear in the axis title instead.
                    Label label = new Label();
                    label.WidthRequest = 0;
                    label.HeightRequest = 0;
                    label.Text = "";
                    return label;
                }),
                ShowTrackballInfo = true,
            };

            FuelCharts.PrimaryAxis.TrackballLabelStyle.BackgroundColor = Color.Transparent;
            FuelCharts.PrimaryAxis.TrackballLabelStyle.BorderColor = Color.Transparent;

            ChartZoomPanBehavior zoomingbehavior = new ChartZoomPanBehavior { EnableSelectionZooming = true, EnableDoubleTap = true };
            FuelCharts.ChartBehaviors.Add(zoomingbehavior);

            ChartTooltipBehavior tooltipbehavior = new ChartTooltipBehavior();
            tooltipbehavior.BorderWidth = 2;
            tooltipbehavior.TextColor = Color.White;
            FuelCharts.ChartBehaviors.Add(tooltipbehavior);

            FuelCharts.TrackballCreated += FuelCharts_TrackballCreated;
            FuelCharts.Legend = new ChartLegend();

            FuelCharts.SeriesRendered += FuelCharts_SeriesRendered;

            FuelCharts.SelectionChanged += FuelCharts_SelectionChanged;
            FuelCharts.LegendItemClicked += FuelCharts_LegendItemClicked;
            LoadFuelData();
        }
        /// <summary>
        /// Flips only the clicked series, so either line can be hidden without affecting the other.
        /// </summary>
        private void FuelCharts_LegendItemClicked(object sender, ChartLegendItemClickedEventArgs e)
        {
            e.LegendItem.Series.IsVisible = !e.LegendItem.Series.IsVisible;
        }

        private void FuelCharts_SelectionChanged(object sender, ChartSelectionEventArgs e)
        {
            try
            {
                // The selected index is used directly on DataLoggings, which lines up because both
                // series take that same collection as ItemsSource. A bad index or missing
                // collection ends in the catch, which only logs and leaves the title as it was.
                DataLogging data = device.DataLoggingView.DataLoggings[e.SelectedDataPointIndex];
                // With Frequency 1200, Volume 35 and Temperature 24, the title reads "<UpdateTime>
                // : 1200 Hz ; 35 <FuelType>; 24 ℃;".
                FuelCharts.PrimaryAxis.Title.Text = string.Format("{0} : {1} Hz ; {2} {3}; {4} ℃;", data.UpdateTime, data.Frequency, data.Volume, device.FuelType, data.Temperature);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void FuelCharts_TrackballCreated(object sender, ChartTrackballCreatedEventArgs e)
        {
            try
            {
                // Only the first tracked point is used; an empty list or a data point that is not
                // a DataLogging throws and is logged by the catch below.
                DataLogging data = (DataLogging)e.ChartPointsInfo[0].DataPoint;
                FuelCharts.PrimaryAxis.Title.Text = string.Format("{0} : {1} Hz ; {2} {3}; {4} ℃;", data.UpdateTime, data.Frequency, data.Volume, device.FuelType, data.Temperature);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

        }

        void FuelCharts_SeriesRendered(object sender, EventArgs e)
        {
            // The 90-degree turn takes 250 ms and pivots about the chart's centre.
            FuelCharts.RotateTo(90, 250);
            var size = FuelCharts.Height;
            var w = FuelCharts.Width;
            var x = (FuelCharts.Width - size) / 2;
            var y = (FuelCharts.Height - w) / 2;
            // Swapping the sides keeps the centre fixed. For a chart 400 wide and 800 high, x =
            // -200 and y = 200 give an 800 by 400 rectangle with the same centre (200, 400). Once
            // turned, it fills the original upright area.
            FuelCharts.Layout(new Rectangle(x, y, size, w));

        }



        private void LoadFuelData()
        {

            // The frequency scale is fixed at 0 to 5500 instead of being computed from the data.
            var fuelAxis = new NumericalAxis()
            {
                Title = new ChartAxisTitle()
                {
                    Text = "Frequency",
                    TextColor = Color.FromHex("8b4513"),
                    Margin = new Thickness(1)
                },
                Minimum = 0,
                Maximum = 5500,
            };

            var fuelSeries = new SplineSeries()
            {
                XBindingPath = "UpdateTime",
                YBindingPath = "Frequency",
                Label = "Frequency",
                Color = Color.FromHex("8b4513"),
                EnableTooltip = true,
                YAxis = fuelAxis,
                ItemsSource = device.DataLoggingView.DataLoggings,
                EnableDataPointSelection = true,
                LegendIcon = ChartLegendIcon.SeriesType,
                SplineType = SplineType.Cardinal
            };

            // OpposedPosition puts this axis on the other side of the chart. Its grid lines are
            // off, so only the frequency grid is drawn.
            var temperatureAxis = new NumericalAxis
            {
                Title = new ChartAxisTitle()
                {
                    Text = "Temperature",
                    TextColor = Color.FromHex("00008b"),
                    Margin = new Thickness(1)
                },
                OpposedPosition = true,
                Minimum = -50,
                Maximum = 110,
                ShowMajorGridLines = false,
            };

            // Uses the same X path and source as the frequency series, so the two lines share one
            // time axis point for point.
            var temperatueSeries = new SplineSeries()
            {
                XBindingPath = "UpdateTime",
                YBindingPath = "Temperature",
                Label = "Temperature",
                Color = Color.FromHex("00008b"),
                EnableTooltip = true,
                YAxis = temperatureAxis,
                ItemsSource = device.DataLoggingView.DataLoggings,
                EnableDataPointSelection = true,
                LegendIcon = ChartLegendIcon.SeriesType,
                SplineType = SplineType.Cardinal
            };

            // The labels bind to Temperature, Frequency, Volume and UpdateTime of the item under
            // the tooltip, giving four label-over-value columns in one row.
            var tooltipTemplate = new DataTemplate(() =>
            {

                StackLayout layout = new StackLayout { Orientation = StackOrientation.Horizontal };

                StackLayout temperatureStack = new StackLayout { Orientation = StackOrientation.Vertical };

                Label TemperatureLabel = new Label { Text = "Temperature:" };
                Label Temperature = new Label { };
                TemperatureLabel.TextColor = Color.White;
                Temperature.TextColor = Color.White;
                Temperature.SetBinding(Label.TextProperty, new Binding("Temperature"));

                temperatureStack.Children.Add(TemperatureLabel);
                temperatureStack.Children.Add(Temperature);
                StackLayout frequencyStack = new StackLayout { Orientation = StackOrientation.Vertical };

                Label FrequencyLabel = new Label { Text = "Frequency:" };
                Label Frequency = new Label { };
                FrequencyLabel.TextColor = Color.White;
                Frequency.TextColor = Color.White;
                Frequency.SetBinding(Label.TextProperty, new Binding("Frequency"));

                frequencyStack.Children.Add(FrequencyLabel);
                frequencyStack.Children.Add(Frequency);

                StackLayout volumeStack = new StackLayout { Orientation = StackOrientation.Vertical };

                Label VolumeLabel = new Label { Text = "Volume:" };
                Label Volume = new Label { };
                VolumeLabel.TextColor = Color.White;
                Volume.TextColor = Color.White;
                Volume.SetBinding(Label.TextProperty, new Binding("Volume"));

                volumeStack.Children.Add(VolumeLabel);
                volumeStack.Children.Add(Volume);


                StackLayout updateTimeStack = new StackLayout { Orientation = StackOrientation.Vertical };

                Label UpdateTimeLabel = new Label { Text = "UpdateTime:" };
                Label UpdateTime = new Label { };
                UpdateTimeLabel.TextColor = Color.White;
                UpdateTime.TextColor = Color.White;
                UpdateTime.SetBinding(Label.TextProperty, new Binding("UpdateTime"));

                updateTimeStack.Children.Add(UpdateTimeLabel);
                updateTimeStack.Children.Add(UpdateTime);

                layout.Children.Add(temperatureStack);
                layout.Children.Add(frequencyStack);
                layout.Children.Add(volumeStack);
                layout.Children.Add(updateTimeStack);
                return layout;
            });

            // Both series share the template, so tapping either line shows all four values.
            fuelSeries.TooltipTemplate = tooltipTemplate;
            temperatueSeries.TooltipTemplate = tooltipTemplate;

            FuelCharts.Series.Add(fuelSeries);
            FuelCharts.Series.Add(temperatueSeries);
            // Moves the chart to its layout origin over 250 ms.
            FuelCharts.TranslateTo(0, 0, 250);
        }

        /// <summary>
        /// The button is disabled first so repeated taps cannot start a second pop. PopAsync is not
        /// awaited, so the button is re-enabled right after the pop starts, not after it finishes.
        /// </summary>
        private void Back_Clicked(object sender, EventArgs e)
        {
            (sender as Button).IsEnabled = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PopAsync();
                (sender as Button).IsEnabled = true;
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Stays true only while this page is on screen; OnDisappearing sets it back to false.
            device.IsDisplayLogging = true;
          
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            device.IsDisplayLogging = false;
        }

    }
}
