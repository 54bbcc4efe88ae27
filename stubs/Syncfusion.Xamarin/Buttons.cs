// Stand-in for Syncfusion.XForms.Buttons: SfSwitch (`bool? IsOn`, two-way; `toggle <name>`), SfRadioButton
// (Text, `bool? IsChecked`, two-way; `tap <text>` checks it) and SfRadioGroup (a StackLayout whose radio buttons
// check one at a time; `select <group name> <text>`).
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.XForms.Buttons
{
    public enum VisualType
    {
        Default,
        Material
    }

    public class SfSwitch : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty IsOnProperty = BindableProperty.Create(nameof(IsOn), typeof(bool?), typeof(SfSwitch), false, BindingMode.TwoWay);

        private bool? isOn = false;

        public bool? IsOn
        {
            get => isOn;
            set
            {
                if (isOn != value)
                {
                    isOn = value;
                    OnPropertyChanged();
                }
            }
        }

        public VisualType VisualType { get; set; }

        public IEnumerable<string> Render() => new[] { StandIn.Named(this, IsOn == true ? "on" : IsOn == false ? "off" : "-", "switch") };

        public bool Toggle()
        {
            if (!IsEnabled)
            {
                return false;
            }
            IsOn = IsOn != true;
            return true;
        }
    }

    public class SfRadioButton : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfRadioButton), string.Empty);
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(SfRadioButton), false, BindingMode.TwoWay);

        private string text = string.Empty;
        private bool? isChecked = false;

        public string Text
        {
            get => text;
            set
            {
                text = value;
                OnPropertyChanged();
            }
        }

        public bool? IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                OnPropertyChanged();
                if (value == true && Parent is SfRadioGroup group)
                {
                    foreach (var other in group.Children.OfType<SfRadioButton>().Where(r => r != this))
                    {
                        other.IsChecked = false;
                    }
                }
            }
        }

        public IEnumerable<string> Render() => new[] { (IsChecked == true ? "(x) " : "( ) ") + Text };

        public bool Tap(string text)
        {
            if (!IsEnabled || !StandIn.Matches(Text, text))
            {
                return false;
            }
            IsChecked = true;
            return true;
        }
    }

    public class SfRadioGroup : StackLayout, ITextControl
    {
        public IEnumerable<string> Render() => new string[0];

        public bool Select(string item)
        {
            var radio = Children.OfType<SfRadioButton>().FirstOrDefault(r => r.IsEnabled && StandIn.Matches(r.Text, item));
            if (!IsEnabled || radio == null)
            {
                return false;
            }
            radio.IsChecked = true;
            return true;
        }
    }
}
