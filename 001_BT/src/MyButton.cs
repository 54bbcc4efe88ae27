using Xamarin.Forms;

namespace BT
{
    /// <summary>
    /// The app's button.
    /// </summary>
    public class MyButton : Button
    {
    }
}
