/*
 * A popup page that sizes its border to the screen width minus 20 units.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : PopupPage
    {
        public AboutPage()
        {
            InitializeComponent();
            var d = DeviceDisplay.MainDisplayInfo.Density;
            // Pixel width divided by density gives units: 1080 at density 3 yields 360, so the
            // border requests 340.
            var width = (int)(DeviceDisplay.MainDisplayInfo.Width / d);
            sfBorder.WidthRequest = width - 20;
        }
    }
}
