// Stand-in for Rg.Plugins.Popup pages and animations: PopupPage (a ContentPage shown above the current page),
// ScaleAnimation (its XAML attributes are kept; nothing is animated).
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Enums
{
    public enum MoveAnimationOptions
    {
        Center,
        Top,
        Bottom
    }
}

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    public interface IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public class ScaleAnimation : IPopupAnimation
    {
        public uint DurationIn { get; set; } = 200;
        public uint DurationOut { get; set; } = 200;
        public Easing EasingIn { get; set; }
        public Easing EasingOut { get; set; }
        public bool HasBackgroundAnimation { get; set; } = true;
        public MoveAnimationOptions PositionIn { get; set; }
        public MoveAnimationOptions PositionOut { get; set; }
        public double ScaleIn { get; set; } = 0.8;
        public double ScaleOut { get; set; } = 0.8;
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public IPopupAnimation Animation { get; set; }
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;

        // The back key closes the popup.
        protected override bool OnBackButtonPressed()
        {
            _ = PopupNavigation.Instance.RemovePageAsync(this);
            return true;
        }
    }
}
