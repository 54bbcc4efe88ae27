/*
 * Code-behind for a resource dictionary whose XAML is compiled at build time and kept from linker
 * trimming.
 */
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace BT.Themes {
	[XamlCompilation(XamlCompilationOptions.Compile), Preserve(AllMembers = true)]

	public partial class LightTheme : ResourceDictionary {


		public LightTheme () {
			// Fills this dictionary with the resources declared in the paired XAML.
			InitializeComponent ();
		}

	}
}
