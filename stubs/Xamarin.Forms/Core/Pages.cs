// Part of the Xamarin.Forms stand-in: pages, navigation (NavigationPage stack, TabbedPage), the application.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Text;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        bool appeared;

        public string Title { get; set; }
        public ImageSource IconImageSource { get; set; }
        public ImageSource BackgroundImageSource { get; set; }
        public Thickness Padding { get; set; }
        public bool IsBusy { get; set; }

        internal bool HasAppeared => appeared;

        /// <summary>The page shown inside this one (a NavigationPage's or TabbedPage's current page).</summary>
        internal virtual Page ShownChild => null;

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed() => false;

        public void SendAppearing()
        {
            if (appeared)
                return;
            appeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            ShownChild?.SendAppearing();
        }

        public void SendDisappearing()
        {
            if (!appeared)
                return;
            appeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
            ShownChild?.SendDisappearing();
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        /// <summary>
        /// Routes the alert to TextPlatform.AlertCore instead of showing a native dialog as
        /// Xamarin.Forms does.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel) => TextPlatform.AlertCore(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => TextPlatform.AlertCore(title, message, accept, cancel);
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        View content;

        public View Content
        {
            get => content;
            set
            {
                if (content != null && content.Parent == this)
                    content.Parent = null;
                content = value;
                if (value != null)
                    value.Parent = this;
            }
        }

        public override IEnumerable<Element> LogicalChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
    }

    public class NavigationPage : Page, INavigation
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);

        readonly List<Page> stack = new List<Page>();
        readonly List<Page> modals = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            stack.Add(root);
            root.Parent = this;
        }

        public Color BarBackgroundColor { get; set; } = Color.Default;
        public Color BarTextColor { get; set; } = Color.Default;
        public Page CurrentPage => Locked(() => stack.LastOrDefault());
        public Page RootPage => Locked(() => stack.FirstOrDefault());
        public IReadOnlyList<Page> NavigationStack => Locked(() => stack.ToList());
        public IReadOnlyList<Page> ModalStack => Locked(() => modals.ToList());
        internal override Page ShownChild => Locked(() => modals.LastOrDefault() ?? stack.LastOrDefault());
        public override IEnumerable<Element> LogicalChildren => Locked(() => stack.Concat(modals).ToList());

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);

        public Task PushAsync(Page page) => PushAsync(page, true);

        /// <summary>
        /// The animated flag is ignored and no Pushed event is raised here, unlike Xamarin.Forms,
        /// whose NavigationPage raises Pushed after the page is added.
        /// </summary>
        public Task PushAsync(Page page, bool animated) => Device.InvokeOnMainThreadAsync(() =>
        {
            Page shown = ShownChild;
            if (HasAppeared)
                shown?.SendDisappearing();
            Locked(() => stack.Add(page));
            page.Parent = this;
            if (HasAppeared)
                ShownChild?.SendAppearing();
        });

        public Task<Page> PopAsync() => PopAsync(true);

        public Task<Page> PopAsync(bool animated) => Device.InvokeOnMainThreadAsync(() =>
        {
            Page top = CurrentPage;
            if (Locked(() => stack.Count) <= 1)
                return null;
            if (HasAppeared)
                top.SendDisappearing();
            Locked(() => stack.Remove(top));
            top.Parent = null;
            if (HasAppeared)
                ShownChild?.SendAppearing();
            return top;
        });

        public Task PopToRootAsync() => PopToRootAsync(true);

        public Task PopToRootAsync(bool animated) => Device.InvokeOnMainThreadAsync(() =>
        {
            List<Page> popped = Locked(() => stack.Skip(1).ToList());
            if (popped.Count == 0)
                return;
            if (HasAppeared)
                CurrentPage.SendDisappearing();
            Locked(() => stack.RemoveRange(1, popped.Count));
            popped.ForEach(p => p.Parent = null);
            if (HasAppeared)
                ShownChild?.SendAppearing();
        });

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        /// <summary>
        /// Modal pages are kept on this NavigationPage's own list, while in Xamarin.Forms the modal
        /// stack belongs to the application's navigation and covers the whole app.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated) => Device.InvokeOnMainThreadAsync(() =>
        {
            if (HasAppeared)
                ShownChild?.SendDisappearing();
            Locked(() => modals.Add(page));
            page.Parent = this;
            if (HasAppeared)
                page.SendAppearing();
        });

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        /// <summary>
        /// Returns null when no modal page is open, while Xamarin.Forms throws
        /// InvalidOperationException for an empty modal stack.
        /// </summary>
        public Task<Page> PopModalAsync(bool animated) => Device.InvokeOnMainThreadAsync(() =>
        {
            Page top = Locked(() => modals.LastOrDefault());
            if (top == null)
                return null;
            top.SendDisappearing();
            Locked(() => modals.Remove(top));
            top.Parent = null;
            if (HasAppeared)
                ShownChild?.SendAppearing();
            return top;
        });

        protected override bool OnBackButtonPressed()
        {
            if (ShownChild?.SendBackButtonPressed() == true)
                return true;
            if (Locked(() => modals.Count) > 0)
            {
                PopModalAsync();
                return true;
            }
            if (Locked(() => stack.Count) > 1)
            {
                PopAsync();
                return true;
            }
            return false;
        }

        T Locked<T>(Func<T> read)
        {
            lock (stack)
                return read();
        }

        void Locked(Action change)
        {
            lock (stack)
                change();
        }

        /// <summary>The nearest NavigationPage at or above the element, else the application's main page's.</summary>
        internal static INavigation For(Element element)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is NavigationPage navigationPage)
                    return navigationPage;
            }
            return Application.Current?.MainPage as NavigationPage ?? (INavigation)NoNavigation.Instance;
        }

        /// <summary>What a page gets when there is no NavigationPage to push on.</summary>
        sealed class NoNavigation : INavigation
        {
            public static readonly NoNavigation Instance = new NoNavigation();

            public IReadOnlyList<Page> NavigationStack => new Page[0];
            public IReadOnlyList<Page> ModalStack => new Page[0];
            public Task PushAsync(Page page) => Fail<object>();
            public Task PushAsync(Page page, bool animated) => Fail<object>();
            public Task<Page> PopAsync() => Fail<Page>();
            public Task<Page> PopAsync(bool animated) => Fail<Page>();
            public Task PopToRootAsync() => Fail<object>();
            public Task PopToRootAsync(bool animated) => Fail<object>();
            /// <summary>
            /// Modal pushes fail here too, while in Xamarin.Forms PushModalAsync works from any
            /// page, with or without a NavigationPage.
            /// </summary>
            public Task PushModalAsync(Page page) => Fail<object>();
            public Task PushModalAsync(Page page, bool animated) => Fail<object>();
            public Task<Page> PopModalAsync() => Fail<Page>();
            public Task<Page> PopModalAsync(bool animated) => Fail<Page>();

            static Task<T> Fail<T>() => throw new InvalidOperationException("Navigation is not supported without a NavigationPage, please use a NavigationPage.");
        }
    }

    [ContentProperty("Children")]
    public abstract class MultiPage<T> : Page where T : Page
    {
        T current;

        protected MultiPage()
        {
            var children = new ElementCollection<T>(this);
            children.CollectionChanged += OnChildrenChanged;
            Children = children;
        }

        public IList<T> Children { get; }
        public override IEnumerable<Element> LogicalChildren => Children;
        internal override Page ShownChild => current;

        public T CurrentPage
        {
            get => current;
            set
            {
                if (current == value)
                    return;
                T old = current;
                current = value;
                if (HasAppeared)
                {
                    old?.SendDisappearing();
                    value?.SendAppearing();
                }
                OnPropertyChanged();
                OnCurrentPageChanged();
            }
        }

        public event EventHandler CurrentPageChanged;

        protected virtual void OnCurrentPageChanged() => CurrentPageChanged?.Invoke(this, EventArgs.Empty);

        protected override bool OnBackButtonPressed() => current?.SendBackButtonPressed() == true;

        void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (current == null || !Children.Contains(current))
                CurrentPage = Children.FirstOrDefault();
        }
    }

    public class TabbedPage : MultiPage<Page>
    {
        public Color BarBackgroundColor { get; set; } = Color.Default;
        public Color BarTextColor { get; set; } = Color.Default;
        public Color SelectedTabColor { get; set; } = Color.Default;

        public IPlatformElementConfiguration<T, TabbedPage> On<T>() where T : IConfigPlatform
            => new PlatformElementConfiguration<T, TabbedPage>(this);
    }

    public interface IConfigPlatform
    {
    }

    public interface IConfigElement<out T> where T : Element
    {
        T Element { get; }
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement> : IConfigElement<TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
    }

    sealed class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
        public PlatformElementConfiguration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }
    }

    public class Application : Element
    {
        Page mainPage;
        ResourceDictionary resources;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage
        {
            get => mainPage;
            // Null is stored as the main page here, while Xamarin.Forms throws
            // ArgumentNullException for it.
            set
            {
                Page old = mainPage;
                if (old == value)
                    return;
                mainPage = value;
                if (value != null)
                    value.Parent = this;
                if (IsShown)
                {
                    old?.SendDisappearing();
                    value?.SendAppearing();
                }
            }
        }

        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set => resources = value;
        }

        internal ResourceDictionary ResourcesIfAny => resources;

        /// <summary>True once the platform shows the main page.</summary>
        internal bool IsShown { get; set; }

        public override IEnumerable<Element> LogicalChildren => mainPage == null ? Enumerable.Empty<Element>() : new Element[] { mainPage };

        protected virtual void OnStart()
        {
        }

        internal void SendStart() => OnStart();
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    using FormsElement = Xamarin.Forms.TabbedPage;

    public enum ToolbarPlacement
    {
        Default,
        Top,
        Bottom
    }

    public static class TabbedPage
    {
        public static readonly BindableProperty ToolbarPlacementProperty = BindableProperty.CreateAttached("ToolbarPlacement", typeof(ToolbarPlacement), typeof(TabbedPage), ToolbarPlacement.Top);
        public static readonly BindableProperty IsSwipePagingEnabledProperty = BindableProperty.CreateAttached("IsSwipePagingEnabled", typeof(bool), typeof(TabbedPage), true);

        public static IPlatformElementConfiguration<Android, FormsElement> SetToolbarPlacement(this IPlatformElementConfiguration<Android, FormsElement> config, ToolbarPlacement value)
        {
            config.Element.SetValue(ToolbarPlacementProperty, value);
            return config;
        }

        public static IPlatformElementConfiguration<Android, FormsElement> SetIsSwipePagingEnabled(this IPlatformElementConfiguration<Android, FormsElement> config, bool value)
        {
            config.Element.SetValue(IsSwipePagingEnabledProperty, value);
            return config;
        }
    }
}
