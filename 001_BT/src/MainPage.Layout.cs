/*
 * Builds the main page's view tree in code: a header with a title and two hidden sort buttons,
 * then a grid whose star-height row holds the pull-to-refresh device list, with the debug panel
 * and buttons below. The debug controls and the About button show or hide through bindings to
 * IsDebug and IsNotDebug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syncfusion.ListView.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using Syncfusion.XForms.ProgressBar;
using System.Collections.ObjectModel;

namespace BT
{
    public partial class MainPage : ContentPage
    {
        private Label FuelSensorListTitle;
        private MyButton SortDevicesByFrequencyBtn;
        private MyButton SortDevicesBySerialNumberBtn;
        private Grid MainGrid;
        private SfPullToRefresh pullToRefresh;
        private SfListView sfListView;
        private StackLayout LoadingView;
        private SfCircularProgressBar ProgressBar;
        private Grid ProgressContent;
        private Label Loading;
        private StackLayout DebugLayout;
        private Xamarin.Forms.Switch AutoScrollSwitch;
        private ScrollView DebugScrollView;
        private Label DebugLabel;


        /// <summary>
        /// LoadingView shares row 2 with pullToRefresh and is added after it, so when visible it
        /// covers the list.
        /// </summary>
        private void InitializeComponent()
        {
            T Resource<T>(string key) => (T)Xamarin.Forms.Application.Current.Resources[key];

            NavigationPage.SetHasNavigationBar(this, false);

            var rootLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Resource<Color>("blueListBackColor"),
                Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 35, 0, 7) : new Thickness(0)
            };

            // Header ################################################################################################
            var headerGrid = new Grid { RowSpacing = 0, ColumnSpacing = 0 };
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = 43 });

            FuelSensorListTitle = new Label
            {
                FontFamily = Resource<string>("Montserrat-SemiBold"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontSize = 15,
                TextColor = Resource<Color>("labTextColor"),
                Text = "Bluetooth Devices",
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(FuelSensorListTitle, 0);
            headerGrid.Children.Add(FuelSensorListTitle);

            SortDevicesByFrequencyBtn = new MyButton
            {
                WidthRequest = 45,
                IsVisible = false,
                BackgroundColor = Color.Transparent,
                TextColor = Resource<Color>("btnTextColor"),
                FontSize = 23,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "\uF0DC",
                FontFamily = Resource<string>("FontAwesomeRegular")
            };
            SortDevicesByFrequencyBtn.Clicked += SortDevicesByFrequency_Clicked;
            Grid.SetColumn(SortDevicesByFrequencyBtn, 0);
            headerGrid.Children.Add(SortDevicesByFrequencyBtn);

            SortDevicesBySerialNumberBtn = new MyButton
            {
                WidthRequest = 45,
                FontSize = 23,
                IsVisible = false,
                BackgroundColor = Color.Transparent,
                TextColor = Resource<Color>("btnTextColor"),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "\uF0DC",
                FontFamily = Resource<string>("FontAwesomeRegular")
            };
            SortDevicesBySerialNumberBtn.Clicked += SortDevicesBySerialNumber_Clicked;
            Grid.SetColumn(SortDevicesBySerialNumberBtn, 0);
            headerGrid.Children.Add(SortDevicesBySerialNumberBtn);

            var headerLine = new BoxView { Style = Resource<Style>("LineTitleStyle") };
            Grid.SetRow(headerLine, 1);
            headerGrid.Children.Add(headerLine);

            rootLayout.Children.Add(headerGrid);

            // Main Grid #############################################################################################
            MainGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
                MainGrid.RowDefinitions.Add(new RowDefinition { Height = height });

            var sensorTitle = new Label
            {
                Text = "Bluetooth Fuel Level Sensor",
                FontSize = 20,
                IsVisible = false,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontAttributes = FontAttributes.Bold,
                FontFamily = Resource<string>("Montserrat-SemiBold"),
                TextColor = Resource<Color>("Gray-White"),
                Margin = new Thickness(0, 15)
            };
            Grid.SetRow(sensorTitle, 0);
            Grid.SetColumn(sensorTitle, 0);
            MainGrid.Children.Add(sensorTitle);

            var sensorTitleLine = new BoxView { IsVisible = false, Style = Resource<Style>("LineTitleStyle") };
            Grid.SetRow(sensorTitleLine, 1);
            MainGrid.Children.Add(sensorTitleLine);

            pullToRefresh = new SfPullToRefresh
            {
                ProgressBackgroundColor = Resource<Color>("Gray-100"),
                RefreshContentHeight = 100,
                RefreshContentWidth = 100,
                TransitionMode = TransitionType.SlideOnTop,
                PullingThreshold = 100,
                IsRefreshing = false
            };
            pullToRefresh.Refreshing += RefreshingBluetoothDevices;
            Grid.SetRow(pullToRefresh, 2);

            sfListView = new SfListView
            {
                AllowSwiping = false,
                SwipeOffset = 40,
                AutoFitMode = AutoFitMode.Height,
                IsScrollBarVisible = false,
                ItemSpacing = new Thickness(5, 5, 5, 0),
                SelectionBackgroundColor = Color.Transparent,
                SelectionGesture = TouchGesture.Tap,
                SelectionMode = Syncfusion.ListView.XForms.SelectionMode.None
            };
            sfListView.ItemTapped += DevicesListView_ItemTapped;
            var deviceTemplateLoader = new DeviceTemplateLoader { root = this };
            sfListView.ItemTemplate = new DataTemplate(deviceTemplateLoader.LoadDataTemplate);

            pullToRefresh.PullableContent = sfListView;
            MainGrid.Children.Add(pullToRefresh);

            // Loading ###############################################################################################
            LoadingView = new StackLayout
            {
                BackgroundColor = Resource<Color>("mainDarkColor"),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(LoadingView, 2);

            var loadingCenter = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            Loading = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 20,
                FontFamily = Resource<string>("Montserrat-SemiBold"),
                TextColor = Resource<Color>("Gray-White"),
                Text = "Scanning"
            };

            ProgressContent = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            ProgressContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ProgressContent.Children.Add(Loading);

            ProgressBar = new SfCircularProgressBar
            {
                Progress = 100,
                HeightRequest = 200,
                IndeterminateAnimationDuration = 1000,
                EasingEffect = EasingEffects.SinOut,
                IsVisible = true,
                TrackColor = Resource<Color>("Gray-100"),
                IsIndeterminate = true,
                ProgressColor = Resource<Color>("PrimaryDarkColor"),
                Content = ProgressContent
            };

            loadingCenter.Children.Add(ProgressBar);
            LoadingView.Children.Add(loadingCenter);
            MainGrid.Children.Add(LoadingView);

            // Debug #################################################################################################
            DebugLayout = new StackLayout { Padding = new Thickness(5), HeightRequest = 0 };
            Grid.SetRow(DebugLayout, 3);
            DebugLayout.SetBinding(VisualElement.IsVisibleProperty, "IsDebug");

            var debugToolbar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start
            };

            AutoScrollSwitch = new Xamarin.Forms.Switch
            {
                StyleId = "AutoScrollSwitch",
                IsToggled = true,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            AutoScrollSwitch.Toggled += OnAutoScrollToggled;
            debugToolbar.Children.Add(AutoScrollSwitch);

            var clearDebugButton = new Button
            {
                Text = "Clear DEBUG",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                BackgroundColor = Color.Red,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.End
            };
            clearDebugButton.Clicked += OnClearDebugClicked;
            debugToolbar.Children.Add(clearDebugButton);

            var exportRawButton = new Button
            {
                Text = "Export",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                HorizontalOptions = LayoutOptions.End
            };
            exportRawButton.Clicked += Export_Clicked;
            debugToolbar.Children.Add(exportRawButton);

            DebugLayout.Children.Add(debugToolbar);

            DebugLabel = new Label
            {
                Text = "Initializing...",
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.White
            };

            DebugScrollView = new ScrollView { Margin = new Thickness(0), Content = DebugLabel };
            DebugLayout.Children.Add(DebugScrollView);

            MainGrid.Children.Add(DebugLayout);

            var bottomLine = new BoxView { Style = Resource<Style>("LineTitleStyle100") };
            Grid.SetRow(bottomLine, 4);
            MainGrid.Children.Add(bottomLine);

            // Buttons ###############################################################################################
            var debugButton = new MyButton
            {
                Text = "Debug",
                TextColor = Resource<Color>("btnBorder100"),
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Resource<Color>("mainColor"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                CornerRadius = 5,
                BorderWidth = 0,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            Grid.SetRow(debugButton, 5);
            debugButton.SetBinding(VisualElement.IsVisibleProperty, "IsDebug");
            debugButton.Clicked += Debug_Clicked;
            MainGrid.Children.Add(debugButton);

            var aboutButton = new MyButton
            {
                Text = "About",
                TextColor = Resource<Color>("Gray-400"),
                BackgroundColor = Resource<Color>("mainColor"),
                CornerRadius = 5,
                BorderWidth = 0,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            Grid.SetRow(aboutButton, 6);
            aboutButton.SetBinding(VisualElement.IsVisibleProperty, "IsNotDebug");
            aboutButton.Clicked += About_Clicked;
            MainGrid.Children.Add(aboutButton);

            var exportButton = new MyButton
            {
                Text = "Export All Excel",
                TextColor = Resource<Color>("btnBorder100"),
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Resource<Color>("mainColor"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                CornerRadius = 5,
                BorderWidth = 0,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            Grid.SetRow(exportButton, 7);
            exportButton.SetBinding(VisualElement.IsVisibleProperty, "IsDebug");
            exportButton.Clicked += ExportAllExcel_Clicked;
            MainGrid.Children.Add(exportButton);

            rootLayout.Children.Add(MainGrid);

            Content = rootLayout;
        }
    }
}
