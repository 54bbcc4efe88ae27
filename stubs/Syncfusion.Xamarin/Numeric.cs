// Stand-in for Syncfusion.SfNumericUpDown.XForms (SfNumericUpDown) and Syncfusion.SfNumericTextBox.XForms
// (SfNumericTextBox, ValueEventArgs): a double Value (two-way) that `type <name> <number>` sets, kept within
// Minimum..Maximum and rounded to the allowed decimal digits.
using System;
using System.Collections.Generic;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.SfNumericUpDown.XForms
{
    public class SfNumericUpDown : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SfNumericUpDown), 0d, BindingMode.TwoWay);
        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double), typeof(SfNumericUpDown), double.MinValue);
        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(SfNumericUpDown), double.MaxValue);

        private double value;

        public double Value
        {
            get => value;
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged();
                }
            }
        }

        public double Minimum { get; set; } = double.MinValue;
        public double Maximum { get; set; } = double.MaxValue;
        public int MaximumDecimalDigits { get; set; } = 2;
        public string Watermark { get; set; }
        public double FontSize { get; set; }
        public string FontFamily { get; set; }
        public Color TextColor { get; set; }
        public Color BorderColor { get; set; }
        public TextAlignment TextAlignment { get; set; }

        public IEnumerable<string> Render() => new[] { StandIn.Named(this, "[" + StandIn.Number(Value) + "]") };

        /// <summary>
        /// Typing is the only way Value changes in this stub, whereas SfNumericUpDown also steps it
        /// with its up and down buttons.
        /// </summary>
        public bool Type(string value)
        {
            if (!IsEnabled || !StandIn.TryParse(value, out double typed))
            {
                return false;
            }
            Value = StandIn.Typed(typed, Minimum, Maximum, MaximumDecimalDigits);
            return true;
        }
    }
}

namespace Syncfusion.SfNumericTextBox.XForms
{
    public class ValueEventArgs : EventArgs
    {
        public ValueEventArgs(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class SfNumericTextBox : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SfNumericTextBox), 0d, BindingMode.TwoWay);
        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double), typeof(SfNumericTextBox), double.MinValue);
        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(SfNumericTextBox), double.MaxValue);

        private double value;

        public event EventHandler<ValueEventArgs> ValueChanged;

        public double Value
        {
            get => value;
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged();
                    ValueChanged?.Invoke(this, new ValueEventArgs(value));
                }
            }
        }

        public double Minimum { get; set; } = double.MinValue;
        public double Maximum { get; set; } = double.MaxValue;
        public int MaximumNumberDecimalDigits { get; set; } = 2;
        public bool EnableGroupSeparator { get; set; }
        public double FontSize { get; set; }
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Color TextColor { get; set; }
        public Color BorderColor { get; set; }
        public TextAlignment TextAlignment { get; set; }

        public IEnumerable<string> Render() => new[] { StandIn.Named(this, "[" + StandIn.Number(Value) + "]") };

        public bool Type(string value)
        {
            if (!IsEnabled || !StandIn.TryParse(value, out double typed))
            {
                return false;
            }
            Value = StandIn.Typed(typed, Minimum, Maximum, MaximumNumberDecimalDigits);
            return true;
        }
    }
}
