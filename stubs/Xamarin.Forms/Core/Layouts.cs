// Part of the Xamarin.Forms stand-in: layouts (children and attached values kept; no layout is computed).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public abstract class Layout : View
    {
        /// <summary>
        /// A plain auto-property here, so setting it raises no PropertyChanged and it cannot be
        /// bound, unlike Xamarin.Forms, where Padding is backed by a BindableProperty.
        /// </summary>
        public Thickness Padding { get; set; }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout()
        {
            Children = new ElementCollection<T>(this);
        }

        public IList<T> Children { get; }
        public override IEnumerable<Element> LogicalChildren => Children;
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public enum GridUnitType
    {
        Absolute,
        Star,
        Auto
    }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        /// <summary>
        /// Any value and unit are stored as given here, while Xamarin.Forms throws
        /// ArgumentException for a negative or NaN value.
        /// </summary>
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;

        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);

        public override string ToString() => IsAuto ? "Auto" : IsStar ? Value + "*" : Value.ToString();
    }

    public sealed class RowDefinition : BindableObject
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class DefinitionCollection<T> : Collection<T> where T : BindableObject
    {
    }

    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
    {
    }

    public class Grid : Layout<View>
    {
        /// <summary>
        /// No validation is given to these properties here, so negative rows and columns and spans
        /// below 1 are stored, while Xamarin.Forms rejects them.
        /// </summary>
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get; set; } = 6;
        public double ColumnSpacing { get; set; } = 6;

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
    }

    [System.Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0,
        XProportional = 1,
        YProportional = 2,
        WidthProportional = 4,
        HeightProportional = 8,
        PositionProportional = 3,
        SizeProportional = 12,
        All = ~0
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));

        public static double AutoSize => -1;

        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
    }

    /// <summary>A layout with one child in Content (ContentView, ScrollView, Frame).</summary>
    [ContentProperty("Content")]
    public class ContentView : Layout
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

    public class Frame : ContentView
    {
        public Color BorderColor { get; set; } = Color.Default;
        public float CornerRadius { get; set; } = -1;
        public bool HasShadow { get; set; } = true;
    }

    public enum ScrollOrientation
    {
        Vertical,
        Horizontal,
        Both,
        Neither
    }

    public enum ScrollToPosition
    {
        MakeVisible,
        Start,
        Center,
        End
    }

    public class ScrollView : ContentView
    {
        public ScrollOrientation Orientation { get; set; }
        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }

        /// <summary>
        /// Stores the offsets and completes at once, ignoring animated and raising no Scrolled
        /// event, unlike Xamarin.Forms, which scrolls the platform view.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            ScrollX = x;
            ScrollY = y;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets ScrollX to 0 and ScrollY to the element's own Y and ignores position, while
        /// Xamarin.Forms scrolls so that the element is shown at the requested position.
        /// </summary>
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
            => ScrollToAsync(0, element is VisualElement visual ? visual.Y : 0, animated);
    }
}
