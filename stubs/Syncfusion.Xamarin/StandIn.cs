// Shared by the Syncfusion control stand-ins (not part of Syncfusion): reading a property path of an item,
// taking a snapshot of an items source that another thread may be changing, matching typed text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.SfDataGrid.XForms
{
    internal static class StandIn
    {
        public static object ValueOf(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return item;
            }
            foreach (var name in path.Split('.'))
            {
                item = item?.GetType().GetProperty(name)?.GetValue(item);
            }
            return item;
        }

        public static string TextOf(object value) => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";

        public static List<object> Snapshot(IEnumerable source)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return source?.Cast<object>().ToList() ?? new List<object>();
                }
                catch (InvalidOperationException) when (attempt < 5)
                {
                    // changed by another thread while being read: read again
                }
            }
        }

        public static bool Matches(string text, string typed) =>
            text != null && typed != null && text.IndexOf(typed.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool SameValue(object a, object b) =>
            Equals(a, b) || (a != null && b != null && Convert.ToString(a, CultureInfo.InvariantCulture) == Convert.ToString(b, CultureInfo.InvariantCulture));

        public static bool TryParse(string text, out double value) =>
            double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);

        public static double Typed(double value, double minimum, double maximum, int decimalDigits) =>
            Math.Round(Math.Min(Math.Max(value, minimum), maximum), Math.Max(0, Math.Min(15, decimalDigits)));

        // The line of a named control, as the text platform writes an Entry's or a Switch's.
        public static string Named(Element control, string value, string fallbackName = null)
        {
            var name = Interaction.NameOf(control) ?? fallbackName;
            return name == null ? value : name + ": " + value;
        }

        public static string Number(double value) => value.ToString("0.###############", CultureInfo.InvariantCulture);
    }
}
