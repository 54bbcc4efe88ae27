/*
 * Code-behind for a Rg.Plugins.Popup popup page whose layout is defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Syncfusion.XForms.ProgressBar;
using Xamarin.Essentials;
using Plugin.BLE.Abstractions.EventArgs;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPopupPage : PopupPage
    {
        public LoadingPopupPage()
        {
            // Creates the controls declared in XAML, so it must run before any of them are
            // touched.
            InitializeComponent();
        }
    }
}
