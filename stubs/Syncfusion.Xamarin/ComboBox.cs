// Stand-in for Syncfusion.XForms.ComboBox (SfComboBox): DataSource, DisplayMemberPath, SelectedValuePath and the
// three selections (SelectedItem, SelectedValue, SelectedIndex; two-way) kept consistent; `select <name> <text>`
// picks the first item whose display text contains it; the text platform shows the selected display text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.XForms.ComboBox
{
    public class SfComboBox : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty DataSourceProperty = BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfComboBox));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay);
        public static readonly BindableProperty SelectedValueProperty = BindableProperty.Create(nameof(SelectedValue), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay);
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfComboBox), -1, BindingMode.TwoWay);

        private IEnumerable dataSource;
        private object selectedItem;
        private object selectedValue;
        private int selectedIndex = -1;

        public string DisplayMemberPath { get; set; }
        public string SelectedValuePath { get; set; }

        public IEnumerable DataSource
        {
            get => dataSource;
            set
            {
                dataSource = value;
                OnPropertyChanged();
                // A selection set before the items arrived (binding order) is looked up now.
                var items = Items();
                if (selectedItem != null && items.Contains(selectedItem))
                {
                    Choose(selectedItem);
                }
                else if (selectedValue != null)
                {
                    SelectedValue = selectedValue;
                }
                else if (selectedIndex >= 0)
                {
                    SelectedIndex = selectedIndex;
                }
            }
        }

        public object SelectedItem
        {
            get => selectedItem;
            set => Choose(value);
        }

        public object SelectedValue
        {
            get => selectedValue;
            set
            {
                var item = Items().FirstOrDefault(i => StandIn.SameValue(ValueOf(i), value));
                if (item != null)
                {
                    Choose(item);
                }
                else
                {
                    Set(null, value, -1);
                }
            }
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                var items = Items();
                if (value >= 0 && value < items.Count)
                {
                    Choose(items[value]);
                }
                else
                {
                    Set(null, null, value);
                }
            }
        }

        public IEnumerable<string> Render() => new[] { StandIn.Named(this, "[" + DisplayOf(selectedItem) + "]") };

        public bool Select(string item)
        {
            var chosen = Items().FirstOrDefault(i => StandIn.Matches(DisplayOf(i), item));
            if (!IsEnabled || chosen == null)
            {
                return false;
            }
            Choose(chosen);
            return true;
        }

        private List<object> Items() => StandIn.Snapshot(dataSource);

        private object ValueOf(object item) => StandIn.ValueOf(item, SelectedValuePath);

        private string DisplayOf(object item) => item == null ? "" : StandIn.TextOf(StandIn.ValueOf(item, DisplayMemberPath));

        private void Choose(object item) => Set(item, item == null ? null : ValueOf(item), item == null ? -1 : Items().IndexOf(item));

        // Sets the three selections together, then tells of those that changed.
        private void Set(object item, object value, int index)
        {
            var changed = new List<string>();
            if (!Equals(selectedItem, item))
            {
                selectedItem = item;
                changed.Add(nameof(SelectedItem));
            }
            if (!Equals(selectedValue, value))
            {
                selectedValue = value;
                changed.Add(nameof(SelectedValue));
            }
            if (selectedIndex != index)
            {
                selectedIndex = index;
                changed.Add(nameof(SelectedIndex));
            }
            foreach (var name in changed)
            {
                OnPropertyChanged(name);
            }
        }
    }
}
