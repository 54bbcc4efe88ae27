// Part of the Xamarin.Forms stand-in: the element tree (Element, VisualElement, View), name scopes, gestures, effects.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public abstract class Element : BindableObject
    {
        Element parent;

        /// <summary>The x:Name objects of the XAML loaded into this element (set on the loaded root).</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value)
                    return;
                parent = value;
                if (value != null)
                    SetInheritedBindingContext(this, value.BindingContext);
                OnParentSet();
            }
        }

        public string StyleId { get; set; }
        public string ClassId { get; set; }

        /// <summary>Stand-in member: the children the tree walk (binding context, names, the text platform) goes through.</summary>
        public virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        public object FindByName(string name)
        {
            for (Element element = this; element != null; element = element.Parent)
            {
                if (element.NameScope != null && element.NameScope.TryGetValue(name, out object found))
                    return found;
            }
            return null;
        }

        protected virtual void OnParentSet()
        {
        }

        protected override void OnBindingContextChanged()
        {
            foreach (Element child in LogicalChildren.ToList())
                SetInheritedBindingContext(child, BindingContext);
            base.OnBindingContextChanged();
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    /// <summary>A collection of child elements that makes its owner their parent.</summary>
    internal sealed class ElementCollection<T> : ObservableCollection<T>
    {
        readonly Element owner;

        public ElementCollection(Element owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            Release(this[index]);
            base.SetItem(index, item);
            Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            Release(item);
        }

        protected override void ClearItems()
        {
            List<T> items = this.ToList();
            base.ClearItems();
            items.ForEach(Release);
        }

        void Adopt(T item)
        {
            if (item is Element element)
                element.Parent = owner;
        }

        void Release(T item)
        {
            if (item is Element element && element.Parent == owner)
                element.Parent = null;
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);

        ResourceDictionary resources;

        /// <summary>
        /// These are auto-properties that raise no PropertyChanged, although IsVisibleProperty and
        /// BackgroundColorProperty are declared. In Xamarin.Forms they are stored through their
        /// BindableProperty and notify on change.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; } = Color.Default;
        public double Opacity { get; set; } = 1;
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; } = -1;
        public bool InputTransparent { get; set; }
        public int TabIndex { get; set; }
        public double TranslationX { get; set; }
        public double TranslationY { get; set; }
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        public Style Style { get; set; }
        public double X => Bounds.X;
        public double Y => Bounds.Y;
        public double Width => Bounds.Width;
        public double Height => Bounds.Height;
        public Rectangle Bounds { get; private set; } = new Rectangle(0, 0, -1, -1);
        public bool IsFocused { get; private set; }

        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set => resources = value;
        }

        internal ResourceDictionary ResourcesIfAny => resources;

        /// <summary>The nearest NavigationPage above (or this one), else the application's main page's navigation.</summary>
        public INavigation Navigation => NavigationPage.For(this);

        /// <summary>
        /// This marks the element focused and always returns true. Xamarin.Forms asks the platform
        /// to focus the element, returns whether that worked, and raises Focused.
        /// </summary>
        public bool Focus() => IsFocused = true;

        /// <summary>
        /// This only stores the bounds. Xamarin.Forms also raises SizeChanged when the size
        /// changes.
        /// </summary>
        public void Layout(Rectangle bounds) => Bounds = bounds;
    }

    public class View : VisualElement
    {
        public View()
        {
            var recognizers = new ObservableCollection<IGestureRecognizer>();
            recognizers.CollectionChanged += (s, e) =>
            {
                foreach (Element recognizer in e.NewItems?.OfType<Element>() ?? Enumerable.Empty<Element>())
                    recognizer.Parent = this;
            };
            GestureRecognizers = recognizers;
        }

        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public Thickness Margin { get; set; }
        public IList<IGestureRecognizer> GestureRecognizers { get; }

        protected override void OnBindingContextChanged()
        {
            foreach (Element recognizer in GestureRecognizers.OfType<Element>())
                SetInheritedBindingContext(recognizer, BindingContext);
            base.OnBindingContextChanged();
        }
    }

    /// <summary>Animations complete at once: the value is set and a completed task returned.</summary>
    public static class ViewExtensions
    {
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null)
        {
            view.TranslationX = x;
            view.TranslationY = y;
            return Task.FromResult(true);
        }

        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null)
        {
            view.Rotation = rotation;
            return Task.FromResult(true);
        }
    }

    public interface IGestureRecognizer
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        public event EventHandler Tapped;

        internal void SendTapped(View sender)
        {
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
            Tapped?.Invoke(sender, EventArgs.Empty);
        }
    }

    public abstract class Effect
    {
        public string ResolveId { get; internal set; }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId)
        {
            ResolveId = effectId;
        }
    }
}
