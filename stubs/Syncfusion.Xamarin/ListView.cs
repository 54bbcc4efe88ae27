// Stand-in for Syncfusion.ListView.XForms (SfListView): one view per item, made from ItemTemplate with the item as
// its BindingContext, kept in step with the items source; the text platform shows one line per row and `tap <text>`
// raises ItemTapped for the first row whose text contains it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.ListView.XForms
{
    public enum AutoFitMode
    {
        None,
        Height
    }

    public enum TouchGesture
    {
        Tap
    }

    public enum SelectionMode
    {
        None,
        Single
    }

    /// <summary>
    /// Only ItemData is carried here; Syncfusion's ItemTappedEventArgs also gives the tapped
    /// position and item type.
    /// </summary>
    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object itemData)
        {
            ItemData = itemData;
        }

        public object ItemData { get; }
    }

    public class SfListView : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfListView));

        private readonly object gate = new object();
        private List<(object Item, Xamarin.Forms.View View)> rows = new List<(object, Xamarin.Forms.View)>();
        private bool dirty;
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                if (ReferenceEquals(itemsSource, value))
                {
                    return;
                }
                if (itemsSource is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= OnCollectionChanged;
                }
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged newSource)
                {
                    newSource.CollectionChanged += OnCollectionChanged;
                }
                Refresh(true);
                OnPropertyChanged();
            }
        }

        public DataTemplate ItemTemplate
        {
            get => itemTemplate;
            set
            {
                itemTemplate = value;
                Refresh(true);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// These swipe, sizing, spacing and selection settings are only stored here and change
        /// nothing shown, whereas SfListView uses them for swiping, row height, spacing and the
        /// selected item's highlight.
        /// </summary>
        public bool AllowSwiping { get; set; }
        public double SwipeOffset { get; set; }
        public AutoFitMode AutoFitMode { get; set; }
        public bool IsScrollBarVisible { get; set; } = true;
        public Thickness ItemSpacing { get; set; }
        public Color SelectionBackgroundColor { get; set; }
        public TouchGesture SelectionGesture { get; set; }
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;

        public override IEnumerable<Element> LogicalChildren => Rows().Select(r => (Element)r.View).ToList();

        public bool HidesChildren => true;

        // Lays the rows out again; canReload makes every row's view anew.
        public void Refresh(bool canReload = false)
        {
            lock (gate)
            {
                if (canReload)
                {
                    foreach (var row in rows)
                    {
                        row.View.Parent = null;
                    }
                    rows.Clear();
                }
                dirty = true;
            }
            Rows();
        }

        public IEnumerable<string> Render()
        {
            return Rows().Select(r => Interaction.TextOf(r.View)).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }

        public bool Tap(string text)
        {
            if (!IsEnabled)
            {
                return false;
            }
            var row = Rows().FirstOrDefault(r => StandIn.Matches(Interaction.TextOf(r.View), text));
            if (row.View == null)
            {
                return false;
            }
            // A tap raises ItemTapped and nothing more, so no item becomes selected, unlike
            // SfListView, which with SelectionMode Single also selects the tapped item.
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(row.Item));
            return true;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (gate)
            {
                dirty = true;
            }
        }

        // Brings the rows in step with the items source: views of items still there are kept, new items get a view.
        private List<(object Item, Xamarin.Forms.View View)> Rows()
        {
            lock (gate)
            {
                if (!dirty)
                {
                    return rows.ToList();
                }
                dirty = false;
                var old = rows;
                var fresh = new List<(object Item, Xamarin.Forms.View View)>();
                foreach (var item in StandIn.Snapshot(itemsSource))
                {
                    int index = old.FindIndex(r => Equals(r.Item, item));
                    if (index >= 0)
                    {
                        fresh.Add(old[index]);
                        old.RemoveAt(index);
                    }
                    else if (itemTemplate?.CreateContent() is Xamarin.Forms.View view)
                    {
                        view.BindingContext = item;
                        view.Parent = this;
                        fresh.Add((item, view));
                    }
                }
                foreach (var row in old)
                {
                    row.View.Parent = null;
                }
                rows = fresh;
                return rows.ToList();
            }
        }
    }
}
