// Stand-in for the phone's screen and touch (part of the Xamarin.Forms stand-in): what the controls of the
// other stand-ins (Syncfusion, Rg.Plugins.Popup, Xamarin.Essentials) use to show themselves on the text
// platform and to take its typed commands. Not part of the real Xamarin.Forms.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Text
{
    /// <summary>
    /// A control that is not one of Xamarin.Forms' own shows itself through this. The text platform still
    /// walks the control's <see cref="Element.LogicalChildren"/> itself unless <see cref="HidesChildren"/>.
    /// A command reaches the control when its name (x:Name, else the path of one of its bindings) or,
    /// for Tap, its text matches; the method returns false when it took nothing.
    /// </summary>
    public interface ITextControl
    {
        /// <summary>The lines the control prints for itself (its value, its rows, a one-line summary).</summary>
        IEnumerable<string> Render();

        /// <summary>True when the control prints its content itself and its logical children are not walked.</summary>
        bool HidesChildren => false;

        /// <summary>tap &lt;text&gt;: a row or item whose text contains it.</summary>
        bool Tap(string text) => false;

        /// <summary>type &lt;name&gt; &lt;value&gt;</summary>
        bool Type(string value) => false;

        /// <summary>toggle &lt;name&gt;</summary>
        bool Toggle() => false;

        /// <summary>select &lt;name&gt; &lt;item&gt;: the item whose text contains it.</summary>
        bool Select(string item) => false;

        /// <summary>pull</summary>
        bool Pull() => false;

        /// <summary>doubletap &lt;row&gt;: the row whose number (1-based) or text matches.</summary>
        bool DoubleTap(string row) => false;
    }

    /// <summary>What the stand-ins ask of the person at the text screen.</summary>
    public static class Interaction
    {
        /// <summary>Pages shown above the current page (popups), the last one on top.</summary>
        public static IList<Page> Overlays => TextPlatform.OverlayPages;

        /// <summary>A pending file picker: completed by `pick &lt;path&gt;` (the full path) or `pick` (null).</summary>
        public static Task<string> RequestFile(string title) => TextPlatform.RequestFileCore(title);

        /// <summary>A line a stand-in prints on the screen's output (licence refusal, a viewer opening a file).</summary>
        public static void Print(string line) => TextPlatform.PrintCore(line);

        /// <summary>The text of the visible Labels, Spans and Buttons of a subtree, joined with " | " (for rows).</summary>
        public static string TextOf(Element element) => TextPlatform.TextOfCore(element);

        /// <summary>A control's name on the screen and in commands: its x:Name (StyleId), else the path of one of its bindings.</summary>
        public static string NameOf(Element element) => TextPlatform.NameOfCore(element);
    }
}
