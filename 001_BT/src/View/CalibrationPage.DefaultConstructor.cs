using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

using ClosedXML.Excel;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalibrationPage : ContentPage
    {
        /// <summary>
        /// Builds only the XAML-defined UI. No device or binding context is set here.
        /// </summary>
        public CalibrationPage()
        {
            InitializeComponent();

        }
    }
}
