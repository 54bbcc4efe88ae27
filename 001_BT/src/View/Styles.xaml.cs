/*
 * Builds a resource dictionary from its paired XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace BT.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            // Loads the XAML-declared resources; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
