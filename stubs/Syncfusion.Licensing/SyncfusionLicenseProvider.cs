// Stand-in for Syncfusion.Licensing: no licence can be checked here, so every key is refused; the app goes on unlicensed.
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
            Interaction.Print("Syncfusion license: the license key is not valid; the app runs unlicensed.");
        }
    }
}
