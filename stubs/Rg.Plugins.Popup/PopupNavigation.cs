// Stand-in for Rg.Plugins.Popup navigation: PopupNavigation.Instance (the popup stack, which the text platform shows
// as Interaction.Overlays, top last), PopupNavigationEventArgs and the INavigation extensions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }
        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        event EventHandler<PopupNavigationEventArgs> Popped;
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
        Task PopAllAsync(bool animate = true);
        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();

        private sealed class PopupNavigationImpl : IPopupNavigation
        {
            public event EventHandler<PopupNavigationEventArgs> Popped;

            public IReadOnlyList<PopupPage> PopupStack => Interaction.Overlays.OfType<PopupPage>().ToList();

            /// <summary>
            /// The animate argument is never used to animate anything here: the page is added and
            /// shown at once, whereas Rg.Plugins.Popup plays the page's animation when animate is
            /// true.
            /// </summary>
            public Task PushAsync(PopupPage page, bool animate = true) => OnMainThread(() =>
            {
                if (Interaction.Overlays.Contains(page))
                {
                    throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
                }
                Interaction.Overlays.Add(page);
                page.SendAppearing();
            });

            public Task PopAsync(bool animate = true) => OnMainThread(() => Remove(Top(), animate));

            public Task PopAllAsync(bool animate = true) => OnMainThread(() =>
            {
                Top();
                while (PopupStack.Count > 0)
                {
                    Remove(PopupStack[PopupStack.Count - 1], animate);
                }
            });

            public Task RemovePageAsync(PopupPage page, bool animate = true) => OnMainThread(() =>
            {
                if (!Interaction.Overlays.Contains(page))
                {
                    throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
                }
                Remove(page, animate);
            });

            private PopupPage Top()
            {
                var stack = PopupStack;
                if (stack.Count == 0)
                {
                    throw new IndexOutOfRangeException("No Page in PopupStack");
                }
                return stack[stack.Count - 1];
            }

            private void Remove(PopupPage page, bool animate)
            {
                Interaction.Overlays.Remove(page);
                page.SendDisappearing();
                Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            }

            // As in Rg.Plugins.Popup, the stack is changed on the main thread.
            private static Task OnMainThread(Action action) => Device.InvokeOnMainThreadAsync(action);
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true) => PopupNavigation.Instance.PushAsync(page, animate);
        public static Task PopPopupAsync(this INavigation sender, bool animate = true) => PopupNavigation.Instance.PopAsync(animate);
        public static Task PopAllPopupAsync(this INavigation sender, bool animate = true) => PopupNavigation.Instance.PopAllAsync(animate);
    }
}
