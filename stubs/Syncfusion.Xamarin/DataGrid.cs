// Stand-in for Syncfusion.SfDataGrid.XForms (SfDataGrid, its columns and style) and the Syncfusion.Data view it
// exposes: rows are read from ItemsSource whenever shown; the text platform shows a header line and one line per
// row (the visible columns' values by MappingName) and `doubletap <row>` raises GridDoubleTapped (row 0: the header,
// which has no row data).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Syncfusion.Data;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.Data
{
    public interface ICollectionViewAdv
    {
        IReadOnlyList<object> Records { get; }
    }
}

namespace Syncfusion.SfDataGrid.XForms
{
    public enum ColumnSizer
    {
        None,
        LastColumnFill,
        Star
    }

    public class DataGridStyle
    {
        public virtual Color GetHeaderBackgroundColor() => Color.FromHex("#F2F2F2");
        public virtual Color GetHeaderForegroundColor() => Color.Black;
        public virtual Color GetRecordBackgroundColor() => Color.White;
        public virtual Color GetRecordForegroundColor() => Color.Black;
        public virtual Color GetSelectionBackgroundColor() => Color.FromHex("#E4E4E4");
        public virtual Color GetSelectionForegroundColor() => Color.Black;
        public virtual Color GetBorderColor() => Color.FromHex("#E0E0E0");
    }

    public class GridDoubleTappedEventArgs : EventArgs
    {
        public GridDoubleTappedEventArgs(object rowData)
        {
            RowData = rowData;
        }

        public object RowData { get; }
    }

    public abstract class GridColumn : BindableObject
    {
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(GridColumn));

        private string headerText;

        /// <summary>
        /// The getter reads only this field, so a value put into HeaderTextProperty with SetValue
        /// is not returned here; Syncfusion's HeaderText is stored in that bindable property.
        /// ItemsSource below is kept the same way.
        /// </summary>
        public string HeaderText
        {
            get => headerText;
            set
            {
                headerText = value;
                OnPropertyChanged();
            }
        }

        public string MappingName { get; set; }
        public bool IsHidden { get; set; }
        public double MinimumWidth { get; set; } = double.NaN;
    }

    public class GridTextColumn : GridColumn
    {
    }

    public class Columns : ObservableCollection<GridColumn>
    {
    }

    public class SfDataGrid : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid));

        private object itemsSource;
        private Columns columns;

        public SfDataGrid()
        {
            Columns = new Columns();
        }

        public event EventHandler<GridDoubleTappedEventArgs> GridDoubleTapped;

        public object ItemsSource
        {
            get => itemsSource;
            set
            {
                itemsSource = value;
                OnPropertyChanged();
            }
        }

        public Columns Columns
        {
            get => columns;
            set
            {
                if (columns != null)
                {
                    columns.CollectionChanged -= OnColumnsChanged;
                }
                columns = value ?? new Columns();
                columns.CollectionChanged += OnColumnsChanged;
                foreach (var column in columns)
                {
                    column.BindingContext = BindingContext;
                }
            }
        }

        public DataGridStyle GridStyle { get; set; } = new DataGridStyle();
        public double HeaderRowHeight { get; set; } = 45;
        public double RowHeight { get; set; } = 45;
        public ColumnSizer ColumnSizer { get; set; }
        public bool AllowResizingColumn { get; set; }
        public bool AllowDeleting { get; set; }
        public bool AllowSwiping { get; set; }
        /// <summary>
        /// No columns are generated from the items here, whatever this says; in Syncfusion's grid,
        /// true adds a column for each property of the items.
        /// </summary>
        public bool AutoGenerateColumns { get; set; } = true;

        /// <summary>
        /// This builds a new view on each read, and its Records are the row objects themselves,
        /// read from ItemsSource at that moment. Syncfusion's Records hold RecordEntry items, each
        /// wrapping a row in Data.
        /// </summary>
        public ICollectionViewAdv View => new RecordsView(this);

        // Every row is shown on the text screen, so there is nothing to scroll.
        public void ScrollToRowIndex(int rowIndex, bool canAnimate = false, ScrollToPosition position = ScrollToPosition.Start)
        {
        }

        public IEnumerable<string> Render()
        {
            var shown = VisibleColumns();
            yield return string.Join(" | ", shown.Select(c => c.HeaderText ?? c.MappingName));
            foreach (var row in Rows())
            {
                yield return RowText(row, shown);
            }
        }

        public bool DoubleTap(string row)
        {
            var rows = Rows();
            int index = int.TryParse(row?.Trim(), out int number) ? number - 1 : rows.FindIndex(r => StandIn.Matches(RowText(r, VisibleColumns()), row));
            bool header = row?.Trim() == "0";
            if (!IsEnabled || index < 0 && !header || index >= rows.Count)
            {
                return false;
            }
            GridDoubleTapped?.Invoke(this, new GridDoubleTappedEventArgs(header ? null : rows[index]));
            return true;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var column in columns)
            {
                column.BindingContext = BindingContext;
            }
        }

        internal List<object> Rows() => StandIn.Snapshot(itemsSource as IEnumerable);

        internal List<GridColumn> VisibleColumns() => columns.Where(c => !c.IsHidden).ToList();

        private static string RowText(object row, IEnumerable<GridColumn> shown) =>
            string.Join(" | ", shown.Select(c => StandIn.TextOf(StandIn.ValueOf(row, c.MappingName))));

        private sealed class RecordsView : ICollectionViewAdv
        {
            private readonly SfDataGrid grid;

            public RecordsView(SfDataGrid grid)
            {
                this.grid = grid;
            }

            public IReadOnlyList<object> Records => grid.Rows();
        }

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (GridColumn column in e.NewItems ?? new GridColumn[0])
            {
                column.BindingContext = BindingContext;
            }
        }
    }
}
