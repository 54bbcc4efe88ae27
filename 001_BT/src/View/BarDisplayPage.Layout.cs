/*
 * Builds the page's view tree in code, with styles loaded from a merged resource dictionary that
 * FindStaticResource reads.
 */
using System;
using System.Reflection;
using Syncfusion.XForms.Border;
using Syncfusion.XForms.ProgressBar;
using Xamarin.Forms;

namespace BT.View
{
    public partial class BarDisplayPage : ContentPage
    {
        private MyButton BackMainPage;
        private Label SNLabel;
        private Label BluetoothStatusLabel;
        /// <summary>
        /// The fill bar is bottom-aligned and starts at height 1, so raising HeightRequest grows it
        /// upward over the sensor image.
        /// </summary>
        private AbsoluteLayout percentageHeight;
        private Label percentageLabel;
        private StackLayout LoadingView;
        private SfCircularProgressBar ProgressBar;
        private Grid ProgressContent;
        private Label Loading;
        private Label FrequencyLabel;
        private Label FirmwareVersionLabel;
        private Label EmptyLabel;
        private Label FullLabel;

        /// <summary>
        /// Resources is assigned first because every FindStaticResource call below searches the
        /// page dictionary before the application's.
        /// </summary>
        private void InitializeComponent()
        {
            var styles = new ResourceDictionary();
            styles.SetAndLoadSource(new Uri("Styles.xaml;assembly=BT", UriKind.RelativeOrAbsolute), "View/Styles.xaml", typeof(BarDisplayPage).GetTypeInfo().Assembly, null);
            var pageResources = new ResourceDictionary();
            pageResources.MergedDictionaries.Add(styles);
            Resources = pageResources;

            var mainGrid = new Grid
            {
                RowSpacing = 0d,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(35) },
                    new RowDefinition { Height = new GridLength(480) },
                    new RowDefinition { Height = GridLength.Star }
                },
                BackgroundColor = FindStaticResource<Color>("mainDarkColor"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0d
            };

            // Header
            var headerStack = new StackLayout
            {
                BackgroundColor = FindStaticResource<Color>("mainDarkColor"),
                Spacing = 0d,
                Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 35, 0, 0) : new Thickness(0, 0, 0, 0)
            };
            Grid.SetRow(headerStack, 0);

            var headerGrid = new Grid
            {
                RowSpacing = 0d,
                ColumnSpacing = 0d,
                RowDefinitions = { new RowDefinition { Height = new GridLength(55) } }
            };

            BackMainPage = new MyButton
            {
                WidthRequest = 45d,
                FontSize = 26d,
                BackgroundColor = Color.Transparent,
                TextColor = FindStaticResource<Color>("labTextColor"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Text = "\uF060",
                FontFamily = FindStaticResource<string>("FontAwesomeRegular")
            };
            BackMainPage.Clicked += Back_Clicked;
            headerGrid.Children.Add(BackMainPage);

            SNLabel = new Label
            {
                FontFamily = FindStaticResource<string>("Montserrat-SemiBold"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontSize = 15d,
                Text = "SN:N/A",
                TextColor = FindStaticResource<Color>("labTextColor"),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(SNLabel, 0);
            headerGrid.Children.Add(SNLabel);
            headerStack.Children.Add(headerGrid);

            var titleLine = new BoxView
            {
                Style = FindStaticResource<Style>("LineTitleStyle")
            };
            Grid.SetRow(titleLine, 1);
            headerStack.Children.Add(titleLine);
            mainGrid.Children.Add(headerStack);

            // Connection status
            BluetoothStatusLabel = new Label
            {
                Text = "Sensor has been disconnected",
                FontFamily = FindStaticResource<string>("Montserrat-SemiBold"),
                FontSize = 14d,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = FindStaticResource<Color>("labTextColor"),
                Margin = new Thickness(5d)
            };
            Grid.SetRow(BluetoothStatusLabel, 1);
            mainGrid.Children.Add(BluetoothStatusLabel);

            // Sensor fill display
            var sensorGrid = new Grid
            {
                RowSpacing = 0d,
                WidthRequest = 200d,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0d),
                ColumnSpacing = 0d
            };
            Grid.SetRow(sensorGrid, 2);

            var sensorImage = new Image
            {
                Source = ImageSource.FromFile("FuelLevelSensor.png"),
                Aspect = Aspect.AspectFit
            };
            Grid.SetRowSpan(sensorImage, 1);
            sensorGrid.Children.Add(sensorImage);

            percentageHeight = new AbsoluteLayout
            {
                BackgroundColor = new Color(0.7921568751335144, 0.4470588266849518, 0d, 1d),
                Margin = new Thickness(3d, 0d, 0d, 16d),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                WidthRequest = 64d,
                HeightRequest = 1d
            };
            sensorGrid.Children.Add(percentageHeight);

            percentageLabel = new Label
            {
                Text = "0%",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = FindStaticResource<Color>("Gray-100"),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            AbsoluteLayout.SetLayoutFlags(percentageLabel, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(percentageLabel, new Rectangle(0.5, 0.9, -1d, -1d));
            sensorGrid.Children.Add(percentageLabel);
            mainGrid.Children.Add(sensorGrid);

            // Scanning indicator
            LoadingView = new StackLayout
            {
                BackgroundColor = FindStaticResource<Color>("mainDarkColor"),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(LoadingView, 3);

            var loadingStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            ProgressBar = new SfCircularProgressBar
            {
                Progress = 100d,
                HeightRequest = 200d,
                IndeterminateAnimationDuration = 1000,
                EasingEffect = EasingEffects.SinOut,
                IsVisible = true,
                TrackColor = FindStaticResource<Color>("Gray-100"),
                IsIndeterminate = true,
                ProgressColor = FindStaticResource<Color>("PrimaryDarkColor")
            };

            ProgressContent = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                RowSpacing = 0d,
                ColumnSpacing = 0d,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            Loading = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 20d,
                FontFamily = FindStaticResource<string>("Montserrat-SemiBold"),
                TextColor = FindStaticResource<Color>("Gray-White"),
                Text = "Scanning"
            };
            ProgressContent.Children.Add(Loading);
            ProgressBar.Content = ProgressContent;
            loadingStack.Children.Add(ProgressBar);
            LoadingView.Children.Add(loadingStack);
            mainGrid.Children.Add(LoadingView);

            // Sensor details and calibration
            var detailsBorder = new SfBorder
            {
                CornerRadius = new Thickness(10d),
                BorderWidth = 0d,
                Margin = new Thickness(5d),
                BackgroundColor = FindStaticResource<Color>("btnBorder100"),
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(detailsBorder, 3);

            var detailsStack = new StackLayout
            {
                Spacing = 0d
            };

            FrequencyLabel = new Label
            {
                Text = "-",
                FontFamily = FindStaticResource<string>("Montserrat-SemiBold"),
                FontSize = 14d,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = FindStaticResource<Color>("labTextColor"),
                Margin = new Thickness(0d)
            };
            detailsStack.Children.Add(FrequencyLabel);

            FirmwareVersionLabel = new Label
            {
                Text = "-",
                FontFamily = FindStaticResource<string>("Montserrat-SemiBold"),
                FontSize = 14d,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = FindStaticResource<Color>("labTextColor"),
                Margin = new Thickness(0d)
            };
            detailsStack.Children.Add(FirmwareVersionLabel);

            var calibrationValuesGrid = new Grid
            {
                RowSpacing = 0d,
                Margin = new Thickness(6d, 4d),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            EmptyLabel = new Label
            {
                Text = "42000",
                TextColor = FindStaticResource<Color>("labTextColor"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                FontSize = 13d,
                Padding = new Thickness(10d, 0d)
            };
            Grid.SetColumn(EmptyLabel, 0);
            calibrationValuesGrid.Children.Add(EmptyLabel);

            FullLabel = new Label
            {
                Text = "35000",
                TextColor = FindStaticResource<Color>("labTextColor"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                FontSize = 13d,
                Padding = new Thickness(10d, 0d)
            };
            Grid.SetColumn(FullLabel, 1);
            calibrationValuesGrid.Children.Add(FullLabel);
            detailsStack.Children.Add(calibrationValuesGrid);

            var calibrationButtonsGrid = new Grid
            {
                RowSpacing = 0d,
                Margin = new Thickness(6d, 4d),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            var emptyButton = new MyButton
            {
                Text = "Empty",
                FontAttributes = FontAttributes.Bold,
                TextColor = FindStaticResource<Color>("labTextColor"),
                BackgroundColor = FindStaticResource<Color>("PrimaryColor"),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                CornerRadius = 15,
                BorderWidth = 1d,
                Padding = new Thickness(10d, 0d),
                BorderColor = FindStaticResource<Color>("labTextColor")
            };
            Grid.SetColumn(emptyButton, 0);
            emptyButton.Clicked += Empty_Clicked;
            calibrationButtonsGrid.Children.Add(emptyButton);

            var fullButton = new MyButton
            {
                Text = "Full",
                TextColor = FindStaticResource<Color>("labTextColor"),
                BackgroundColor = FindStaticResource<Color>("PrimaryColor"),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                CornerRadius = 15,
                BorderWidth = 1d,
                Padding = new Thickness(10d, 0d),
                BorderColor = FindStaticResource<Color>("labTextColor")
            };
            Grid.SetColumn(fullButton, 1);
            fullButton.Clicked += Full_Clicked;
            calibrationButtonsGrid.Children.Add(fullButton);
            detailsStack.Children.Add(calibrationButtonsGrid);

            detailsBorder.Content = detailsStack;
            mainGrid.Children.Add(detailsBorder);

            Content = mainGrid;
        }

        /// <summary>
        /// A missing key in both dictionaries leaves value null, and the cast then throws for value
        /// types such as Color.
        /// </summary>
        private T FindStaticResource<T>(string key)
        {
            object value;
            if (!Resources.TryGetValue(key, out value) && Application.Current != null)
            {
                Application.Current.Resources.TryGetValue(key, out value);
            }
            // OnPlatform and OnIdiom values resolve to T through their implicit conversions.
            if (value is OnPlatform<T> platformValue)
            {
                return platformValue;
            }
            if (value is OnIdiom<T> idiomValue)
            {
                return idiomValue;
            }
            return (T)value;
        }
    }
}
