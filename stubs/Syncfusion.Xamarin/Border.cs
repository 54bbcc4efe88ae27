// Stand-in for Syncfusion.XForms.Border (SfBorder): a ContentView with border properties; only its content is shown.
using Xamarin.Forms;

namespace Syncfusion.XForms.Border
{
    public class SfBorder : ContentView
    {
        public Thickness CornerRadius { get; set; }
        public double BorderWidth { get; set; } = 1;
        public Color BorderColor { get; set; }
    }
}
