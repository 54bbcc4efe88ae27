/*
 * Builds a bottom tab bar for one Bluetooth device and picks its tabs from the device's
 * BluetoothType. A sensor gets General, Setting, Calibration, an optional Log and Bootloader tabs,
 * and a configurator gets two tabs. Each child page receives the same device, and colors and icons
 * come from application resources.
 */
using System;
using System.Linq;
using BT.Class;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationMainPage : Xamarin.Forms.TabbedPage
    {
        /// <summary>
        /// Its BluetoothType and IsDebug decide which tabs exist.
        /// </summary>
        private BLEDevice bLEDevice;

        /// <summary>
        /// Assigned only for sensor devices, so it stays null for a configurator.
        /// </summary>
        private EmptyFullPage emptyFullPage;

        public NavigationMainPage(BLEDevice bLEDevice)
        {
            this.bLEDevice = bLEDevice;

            InitializeComponent();
            // Runs after InitializeComponent and before any tab is added.
            SetToolbarConfiguration();
            SetNavigationPages();
        }

        private void SetNavigationPages()
        {
            // Any other BluetoothType matches neither case, which leaves the page with no tabs.
            switch (bLEDevice.BluetoothType)
            {
                case BluetoothTypeEnum.BluetoothSensor:

                    emptyFullPage = new EmptyFullPage(this.bLEDevice);
                    Children.Add(GetNavigationPage(emptyFullPage, "General", "\uF1DE"));
                    Children.Add(GetNavigationPage(new SettingPage(this.bLEDevice), "Setting", "\uF0AC"));
                    Children.Add(GetNavigationPage(new CalibrationPage(this.bLEDevice), "Calibration", "\uF305"));

                    // The Log tab goes before Bootloader, so a sensor shows five tabs in debug
                    // mode and four otherwise.
                    if (bLEDevice.IsDebug)
                        Children.Add(GetNavigationPage(new LogPage(this.bLEDevice), "Log", "\uF5FC"));

                    Children.Add(GetNavigationPage(new BootLoaderPage(this.bLEDevice), "Bootloader", "\uF093"));

                    break;

                case BluetoothTypeEnum.BluetoothConfigurator:

                    Children.Add(GetNavigationPage(new BarDisplayPage(this.bLEDevice), "Calibrate", "\uF1DE"));
                    Children.Add(GetNavigationPage(new SensorConfigPage(this.bLEDevice), "Setting", "\uF0AC"));

                    break;

            }
        }

        private void SetToolbarConfiguration()
        {
            On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);// 下方顯示
            // Tabs change only by tapping the bar.
            On<Android>().SetIsSwipePagingEnabled(false);

            // The resource indexer throws if any of these keys is missing from the application
            // resources.
            var primaryColor = (Color)Xamarin.Forms.Application.Current.Resources["navigationPageSelected"];
            var textColor = (Color)Xamarin.Forms.Application.Current.Resources["navigationPageText"];
            var backgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["navigationPageBackgroundColor"];

            BarBackgroundColor = backgroundColor;
            SelectedTabColor = primaryColor;
            BarTextColor = textColor;
        }

        private Xamarin.Forms.Page GetNavigationPage(Xamarin.Forms.Page page, string title, string icon)
        {
            var primaryColor = (Color)Xamarin.Forms.Application.Current.Resources["PrimaryColor"];

            page.Title = title;
            page.IconImageSource = new Xamarin.Forms.FontImageSource
            {
                Size = 25,
                Color = primaryColor,
                FontFamily = Xamarin.Forms.Device.RuntimePlatform == Device.Android ? "FontAwesome5Solid.otf#Regular" : "FontAwesome5Pro-Solid",
                Glyph = icon
            };

            return page;
        }
        /// <summary>
        /// Matches against the titles set by GetNavigationPage. Returns null when no tab has that
        /// title or the tab isn't an EmptyFullPage, as with a configurator device.
        /// </summary>
        private EmptyFullPage FindChildrenPage(string title = "General") => this.Children.FirstOrDefault(p => p.Title == title) as EmptyFullPage;

        

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }


        private void OnDisappearing(object sender, EventArgs e)
        {
            base.OnDisappearing();
        }
    }
}
