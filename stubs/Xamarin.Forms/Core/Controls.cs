// Part of the Xamarin.Forms stand-in: the controls (Label, Span, Button, Entry, Switch, BoxView, Image) and image sources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public enum TextAlignment
    {
        Start,
        Center,
        End
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0,
        Bold = 1,
        Italic = 2
    }

    public enum LineBreakMode
    {
        NoWrap,
        WordWrap,
        CharacterWrap,
        HeadTruncation,
        TailTruncation,
        MiddleTruncation
    }

    public enum NamedSize
    {
        Default,
        Micro,
        Small,
        Medium,
        Large,
        Body,
        Header,
        Title,
        Subtitle,
        Caption
    }

    [ContentProperty("Text")]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));

        FormattedString formattedText;

        /// <summary>
        /// This is a plain auto-property, so setting Text raises no PropertyChanged, and a two-way
        /// binding listening to the label sees no change. In Xamarin.Forms, Text is stored through
        /// TextProperty and notifies. The same holds for the other auto-properties on these
        /// controls.
        /// </summary>
        public string Text { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        public double FontSize { get; set; } = 14;
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;
        public double LineHeight { get; set; } = -1;
        public Thickness Padding { get; set; }

        public FormattedString FormattedText
        {
            get => formattedText;
            set
            {
                formattedText = value;
                if (value != null)
                    value.Parent = this;
            }
        }

        public override IEnumerable<Element> LogicalChildren => formattedText == null ? Enumerable.Empty<Element>() : new Element[] { formattedText };
    }

    [ContentProperty("Spans")]
    public class FormattedString : Element
    {
        public FormattedString()
        {
            Spans = new ElementCollection<Span>(this);
        }

        public IList<Span> Spans { get; }
        public override IEnumerable<Element> LogicalChildren => Spans;

        public static implicit operator FormattedString(string text) => new FormattedString { Spans = { new Span { Text = text } } };

        public override string ToString() => string.Concat(Spans.Select(s => s.Text));
    }

    [ContentProperty("Text")]
    public class Span : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Span));

        public string Text { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        public Color BackgroundColor { get; set; } = Color.Default;
        public double FontSize { get; set; } = 14;
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));

        public string Text { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        public double FontSize { get; set; } = 14;
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Color BorderColor { get; set; } = Color.Default;
        public double BorderWidth { get; set; } = -1;
        public int CornerRadius { get; set; } = -1;
        public Thickness Padding { get; set; }
        public ImageSource ImageSource { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        public event EventHandler Clicked;

        // The first Clicked handler's method name: the text platform names an icon-only button by it.
        internal string ClickedHandlerName => Clicked?.GetInvocationList()[0].Method.Name;

        public void SendClicked()
        {
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    [Flags]
    public enum KeyboardFlags
    {
        None = 0,
        CapitalizeSentence = 1,
        Spellcheck = 2,
        Suggestions = 4,
        CapitalizeWord = 8,
        CapitalizeCharacter = 16,
        CapitalizeNone = 32,
        All = -1
    }

    public class Keyboard
    {
        /// <summary>
        /// Each keyboard here is a bare instance with no settings, and there is no Keyboard.Create
        /// taking KeyboardFlags as Xamarin.Forms offers.
        /// </summary>
        public static Keyboard Default { get; } = new Keyboard();
        public static Keyboard Plain { get; } = new Keyboard();
        public static Keyboard Text { get; } = new Keyboard();
        public static Keyboard Chat { get; } = new Keyboard();
        public static Keyboard Numeric { get; } = new Keyboard();
        public static Keyboard Telephone { get; } = new Keyboard();
        public static Keyboard Email { get; } = new Keyboard();
        public static Keyboard Url { get; } = new Keyboard();
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class InputView : View
    {
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public bool IsReadOnly { get; set; }
    }

    public class Entry : InputView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Entry), null, BindingMode.TwoWay);

        string text;

        public string Text
        {
            get => text;
            set
            {
                if (text == value)
                    return;
                string old = text;
                text = value;
                OnPropertyChanged();
                TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }

        public string Placeholder { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        public bool IsPassword { get; set; }
        public double FontSize { get; set; } = 14;
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay);

        bool isToggled;

        public bool IsToggled
        {
            get => isToggled;
            set
            {
                if (isToggled == value)
                    return;
                isToggled = value;
                OnPropertyChanged();
                Toggled?.Invoke(this, new ToggledEventArgs(value));
            }
        }

        public Color OnColor { get; set; } = Color.Default;
        public Color ThumbColor { get; set; } = Color.Default;

        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class BoxView : View
    {
        public Color Color { get; set; } = Color.Default;
    }

    public enum Aspect
    {
        AspectFit,
        AspectFill,
        Fill
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
        public bool IsOpaque { get; set; }
    }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        /// <summary>
        /// In this stub every string becomes a file source. Xamarin.Forms turns a string that
        /// parses as an absolute, non-file URI into a UriImageSource instead.
        /// </summary>
        public static implicit operator ImageSource(string source) => FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }

        public override string ToString() => File;
    }

    public class FontImageSource : ImageSource
    {
        public string Glyph { get; set; }
        public string FontFamily { get; set; }
        public double Size { get; set; } = 30;
        public Color Color { get; set; } = Color.Default;
    }
}
