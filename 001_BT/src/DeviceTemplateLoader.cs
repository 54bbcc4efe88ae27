using System.Collections.Generic;
using Xamarin.Forms;

namespace BT
{
    /// <summary>
    /// Builds the main list's row for a BLEDevice, in the colours the device carries.
    /// </summary>
    public class DeviceTemplateLoader
    {
        public MainPage root;

        /// <summary>
        /// Passed as the DataTemplate factory, so it runs once for each row the list creates and
        /// must build a fresh view tree every time.
        /// </summary>
        public object LoadDataTemplate()
        {
            var grid = new Grid { Padding = new Thickness(8, 5), RowSpacing = 2, ColumnSpacing = 5 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Title and DeviceName share row 0, column 0, and their visibility bindings decide
            // which of the two shows.
            AddLabel(grid.Children, "Title", null, "BluetoothSensorIsVisible").FontAttributes = FontAttributes.Bold;
            AddLabel(grid.Children, "DeviceName", null, "ConfiguratorIsVisible").FontAttributes = FontAttributes.Bold;
            // RSSI sits in the Auto-width column, so it stays right-aligned next to the star-width
            // name.
            Grid.SetColumn(AddLabel(grid.Children, "RSSI"), 1);

            var data = AddRow(grid, 1, "BluetoothSensorIsVisible");
            AddLabel(data.Children, "Fuel", "Fuel: {0}");
            AddLabel(data.Children, "Temp");
            AddLabel(data.Children, "Voltage");
            AddLabel(data.Children, "Frequency", "{0} Hz");

            var address = AddRow(grid, 2);
            AddLabel(address.Children, "UUID_MAC", null, "BluetoothSensorIsVisible");
            AddLabel(address.Children, "Mac", "MAC: {0}", "ConfiguratorIsVisible");

            var time = AddRow(grid, 3);
            // This background binds to SaveDBBackColor, while the frame around the whole row binds
            // to SaveOkBackColor.
            AddLabel(time.Children, "Time").SetBinding(VisualElement.BackgroundColorProperty, "SaveDBBackColor");

            var debug = AddRow(grid, 4);
            AddLabel(debug.Children, "Version", "Version: {0}", "IsVersionVisible");
            AddLabel(debug.Children, "MessageCount", "Count: {0}", "IsMessageCountVisible");
            AddLabel(debug.Children, "Manufacturer", "Manufacturer: {0}", "IsManufacturerVisible");
            AddLabel(debug.Children, "BroadcastInterval", "Interval: {0}", "IsBroadcastIntervalVisible");

            var frame = new Frame { Padding = new Thickness(0), CornerRadius = 5, HasShadow = false, Content = grid };
            frame.SetBinding(VisualElement.BackgroundColorProperty, "SaveOkBackColor");
            return frame;
        }

        /// <summary>
        /// A null visiblePath leaves the row always visible. The row spans both columns.
        /// </summary>
        private static StackLayout AddRow(Grid grid, int row, string visiblePath = null)
        {
            var stack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10 };
            if (visiblePath != null)
                stack.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            Grid.SetRow(stack, row);
            Grid.SetColumnSpan(stack, 2);
            grid.Children.Add(stack);
            return stack;
        }

        private static Label AddLabel(IList<Xamarin.Forms.View> children, string path, string format = null, string visiblePath = null)
        {
            // The colour is read once per label, so an existing row keeps its old colour after the
            // resource changes. A missing key throws.
            var label = new Label { FontSize = 13, TextColor = (Color)Application.Current.Resources["labTextColor"] };
            label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
            if (visiblePath != null)
                label.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            children.Add(label);
            return label;
        }
    }
}
