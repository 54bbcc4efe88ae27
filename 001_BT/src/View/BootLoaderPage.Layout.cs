/*
 * Builds the firmware-upgrade page in code: a header, then a five-step vertical progress bar
 * beside a column of buttons wired to click handlers. Colors and styles come from
 * GetStaticResource, so Styles.xaml is merged into page resources before any control is created.
 */
using BT.ViewModels;
using MvvmCross;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Syncfusion.XForms.Border;
using Syncfusion.XForms.ProgressBar;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    public partial class BootLoaderPage : ContentPage
    {
        private StackLayout BootloaderHeader;
        private StepView stepView1, stepView2, stepView3, stepView4, stepView5;
        private Span spanBleName, spanBleSN, spanBleVersion, spanBleStatus;
        private Span span1, span2, span3, span4;
        private Span spanBootloaderEnablement, spanFirmwareUpgradeProgress, spanCompleted;
        private MyButton btnRestart, btnSelectFile, btnUpload, btnExitOTA;

        private void InitializeComponent()
        {
            var styles = new ResourceDictionary();
            styles.SetAndLoadSource(new Uri("Styles.xaml;assembly=BT", UriKind.RelativeOrAbsolute), "View/Styles.xaml", typeof(BootLoaderPage).Assembly, null);
            var pageResources = new ResourceDictionary();
            pageResources.MergedDictionaries.Add(styles);
            Resources.Add(pageResources);
            Resources.Add("ConvertFuelWidth", new ConvertFuelWidth());

            var rootGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                BackgroundColor = GetStaticResource<Color>("mainDarkColor"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Header
            BootloaderHeader = new StackLayout
            {
                BackgroundColor = GetStaticResource<Color>("mainDarkColor"),
                Spacing = 0,
                Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 35, 0, 0) : new Thickness(0)
            };
            Grid.SetRow(BootloaderHeader, 0);

            var titleGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                HeightRequest = 40
            };
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var titleLabel = new Label
            {
                FontFamily = GetStaticResource<string>("Montserrat-SemiBold"),
                Text = "Firmware Upgrade",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontSize = 18,
                TextColor = GetStaticResource<Color>("labTextColor"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(titleLabel, 0);
            titleGrid.Children.Add(titleLabel);
            BootloaderHeader.Children.Add(titleGrid);

            var titleLine = new BoxView
            {
                Style = GetStaticResource<Style>("LineTitleStyle")
            };
            Grid.SetRow(titleLine, 1);
            BootloaderHeader.Children.Add(titleLine);
            rootGrid.Children.Add(BootloaderHeader);

            // Body
            var border = new SfBorder
            {
                CornerRadius = new Thickness(0),
                BorderWidth = 0,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(border, 1);

            var bodyLayout = new StackLayout { Spacing = 0 };

            var bodyGrid = new Grid
            {
                Padding = new Thickness(5),
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            var stepProgressBar = new SfStepProgressBar
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StepOrientation.Vertical
            };
            Grid.SetColumn(stepProgressBar, 0);

            // Step 1: device information
            stepView1 = new StepView();
            spanBleName = new Span
            {
                Text = "AG-ABC",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("Gray-100")
            };
            spanBleSN = new Span
            {
                Text = "\n",
                FontSize = 14,
                TextColor = GetStaticResource<Color>("Gray-400")
            };
            spanBleVersion = new Span
            {
                FontSize = 14,
                TextColor = GetStaticResource<Color>("Gray-400")
            };
            spanBleVersion.SetBinding(Span.TextProperty, new Binding("Version", stringFormat: "Version:{0}"));
            spanBleStatus = new Span
            {
                Text = "\n",
                FontSize = 14,
                TextColor = GetStaticResource<Color>("Gray-400")
            };
            var deviceText = new FormattedString();
            deviceText.Spans.Add(spanBleName);
            deviceText.Spans.Add(spanBleSN);
            deviceText.Spans.Add(spanBleVersion);
            deviceText.Spans.Add(spanBleStatus);
            stepView1.PrimaryFormattedText = deviceText;
            stepProgressBar.Children.Add(stepView1);

            // Step 2: file selection
            stepView2 = new StepView { Status = StepStatus.InProgress };
            span1 = new Span
            {
                ClassId = "1",
                Text = "File",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("Gray-100")
            };
            span2 = new Span
            {
                ClassId = "2",
                Text = "\nSelect a .ENC File",
                FontSize = 14,
                TextColor = GetStaticResource<Color>("Gray-400")
            };
            span3 = new Span
            {
                ClassId = "3",
                Text = "\n",
                FontSize = 14,
                TextColor = GetStaticResource<Color>("Gray-400")
            };
            var fileText = new FormattedString();
            fileText.Spans.Add(span1);
            fileText.Spans.Add(span2);
            fileText.Spans.Add(span3);
            stepView2.PrimaryFormattedText = fileText;
            stepProgressBar.Children.Add(stepView2);

            // Step 3: progress
            stepView3 = new StepView();
            span4 = new Span
            {
                Text = "Progress",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("Gray-100")
            };
            var progressText = new FormattedString();
            progressText.Spans.Add(span4);
            stepView3.PrimaryFormattedText = progressText;
            stepProgressBar.Children.Add(stepView3);

            // Step 4: bootloader enablement
            stepView4 = new StepView();
            spanBootloaderEnablement = new Span
            {
                Text = "Bootloader Enablement",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("Gray-100")
            };
            spanFirmwareUpgradeProgress = new Span
            {
                Text = "\n",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("Gray-100")
            };
            var enablementText = new FormattedString();
            enablementText.Spans.Add(spanBootloaderEnablement);
            enablementText.Spans.Add(spanFirmwareUpgradeProgress);
            stepView4.PrimaryFormattedText = enablementText;
            stepProgressBar.Children.Add(stepView4);

            // Step 5: completed
            stepView5 = new StepView();
            spanCompleted = new Span
            {
                ClassId = "6",
                Text = "Completed",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = GetStaticResource<Color>("Gray-100")
            };
            var completedText = new FormattedString();
            completedText.Spans.Add(spanCompleted);
            stepView5.PrimaryFormattedText = completedText;
            stepProgressBar.Children.Add(stepView5);

            bodyGrid.Children.Add(stepProgressBar);

            // Buttons
            var buttonGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(buttonGrid, 1);
            foreach (var height in new double[] { 50, 50, 45, 50, 80, 50, 50, 50 })
            {
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
            }

            btnRestart = new MyButton
            {
                Text = "Restart",
                TextColor = GetStaticResource<Color>("labTextColor"),
                BorderColor = GetStaticResource<Color>("Blue"),
                BorderWidth = 1,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(btnRestart, 1);
            btnRestart.Clicked += Restart_Clicked;
            btnRestart.BackgroundColor = GetStaticResource<Color>("mainColor");
            btnRestart.FontSize = 14;
            btnRestart.CornerRadius = 20;
            btnRestart.HorizontalOptions = LayoutOptions.FillAndExpand;
            buttonGrid.Children.Add(btnRestart);

            btnSelectFile = new MyButton
            {
                Text = "Select",
                TextColor = GetStaticResource<Color>("labTextColor"),
                BorderColor = GetStaticResource<Color>("Blue"),
                BorderWidth = 1,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(btnSelectFile, 3);
            btnSelectFile.Clicked += Select_Clicked;
            btnSelectFile.BackgroundColor = GetStaticResource<Color>("mainColor");
            btnSelectFile.FontSize = 14;
            btnSelectFile.CornerRadius = 20;
            btnSelectFile.HorizontalOptions = LayoutOptions.FillAndExpand;
            buttonGrid.Children.Add(btnSelectFile);

            btnUpload = new MyButton
            {
                Text = "Upload",
                TextColor = GetStaticResource<Color>("Gray-400"),
                BorderColor = GetStaticResource<Color>("Gray-400"),
                BorderWidth = 1,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(btnUpload, 5);
            btnUpload.Clicked += Upload_Clicked;
            btnUpload.BackgroundColor = GetStaticResource<Color>("mainColor");
            btnUpload.FontSize = 14;
            btnUpload.CornerRadius = 20;
            btnUpload.HorizontalOptions = LayoutOptions.FillAndExpand;
            buttonGrid.Children.Add(btnUpload);

            btnExitOTA = new MyButton
            {
                Text = "Exit",
                TextColor = GetStaticResource<Color>("labTextColor"),
                BorderColor = GetStaticResource<Color>("Blue"),
                IsVisible = true,
                BorderWidth = 1,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(btnExitOTA, 7);
            btnExitOTA.Clicked += ExitOTA_Clicked;
            btnExitOTA.BackgroundColor = GetStaticResource<Color>("mainColor");
            btnExitOTA.FontSize = 14;
            btnExitOTA.CornerRadius = 20;
            btnExitOTA.HorizontalOptions = LayoutOptions.FillAndExpand;
            buttonGrid.Children.Add(btnExitOTA);

            bodyGrid.Children.Add(buttonGrid);
            bodyLayout.Children.Add(bodyGrid);
            border.Content = bodyLayout;
            rootGrid.Children.Add(border);

            Content = rootGrid;
        }

        private T GetStaticResource<T>(string key)
        {
            // Page resources are checked first, and keys not found there fall back to application
            // resources.
            if (Resources.TryGetValue(key, out object value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }
    }
}
