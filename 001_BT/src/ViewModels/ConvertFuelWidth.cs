/*
 * Turns a bound double into a width by tripling it and rounding to two decimals. Results outside 0
 * to 300 become 0, so 50 gives 150 and 120 gives 0.
 */
using System;
using Xamarin.Forms;

namespace BT.ViewModels
{
    public class ConvertFuelWidth : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (double)value * 3 >= 0 && (double)value * 3 <= 300 ? Math.Round((double)value * 3, 2) : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }
    }
}
