/*
 * Gives the Syncfusion data grids a dark look by overriding DataGridStyle's colour getters: white
 * text everywhere, with the header, record, selection and border backgrounds each set to a fixed
 * hex colour.
 */
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;

namespace BT.Class
{
    /// <summary>
    /// The dark style of the app's grids.
    /// </summary>
    public class Dark : DataGridStyle
    {
        public override Color GetHeaderBackgroundColor()
        {
            return Color.FromHex("#1C487F");
        }

        public override Color GetHeaderForegroundColor()
        {
            return Color.White;
        }

        public override Color GetRecordBackgroundColor()
        {
            return Color.FromHex("#184072");
        }

        public override Color GetRecordForegroundColor()
        {
            return Color.White;
        }

        public override Color GetSelectionBackgroundColor()
        {
            // A background apart from the record colour, so the selected row stands out among the
            // others.
            return Color.FromHex("#1D6DD3");
        }

        public override Color GetSelectionForegroundColor()
        {
            return Color.White;
        }

        public override Color GetBorderColor()
        {
            return Color.FromHex("#06326B");
        }
    }
}
