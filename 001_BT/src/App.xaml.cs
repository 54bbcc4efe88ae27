/*
 * Starts the app by registering the Syncfusion license, then showing MainPage inside a navigation
 * stack.
 */
using Syncfusion.Licensing;
using Xamarin.Forms;

namespace BT
{
    public partial class App : Application
    {
        public App()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
            InitializeComponent();

            // NavigationPage lets later pages be pushed over MainPage, with a back button.
            MainPage = new NavigationPage(new MainPage());
        }

    }
}
