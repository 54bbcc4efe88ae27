// Part of the Xamarin.Forms stand-in: value types (Color, Thickness, Rectangle, LayoutOptions) and easings.
using System;
using System.Globalization;

namespace Xamarin.Forms
{
    public struct Color : IEquatable<Color>
    {
        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r);
            G = Clamp(g);
            B = Clamp(b);
            A = Clamp(a);
            IsDefault = false;
        }

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        public Color(double value) : this(value, value, value, 1)
        {
        }

        Color(bool isDefault) : this(-1, -1, -1, -1)
        {
            IsDefault = isDefault;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public bool IsDefault { get; }

        public static Color Default => new Color(true);
        public static Color Accent => FromHex("#FF3498DB");
        public static Color Transparent => new Color(1, 1, 1, 0);
        public static Color Black => FromHex("#000000");
        public static Color White => FromHex("#FFFFFF");
        public static Color Red => FromHex("#FF0000");
        public static Color Green => FromHex("#008000");
        public static Color Blue => FromHex("#0000FF");
        public static Color Yellow => FromHex("#FFFF00");
        public static Color Orange => FromHex("#FFA500");
        public static Color Purple => FromHex("#800080");
        public static Color Pink => FromHex("#FFC0CB");
        public static Color Brown => FromHex("#A52A2A");
        public static Color Gray => FromHex("#808080");
        public static Color LightGray => FromHex("#D3D3D3");
        public static Color DarkGray => FromHex("#A9A9A9");
        public static Color Silver => FromHex("#C0C0C0");
        public static Color Navy => FromHex("#000080");
        public static Color DarkBlue => FromHex("#00008B");
        public static Color LightBlue => FromHex("#ADD8E6");
        public static Color SkyBlue => FromHex("#87CEEB");
        public static Color Cyan => FromHex("#00FFFF");
        public static Color Teal => FromHex("#008080");
        public static Color Lime => FromHex("#00FF00");
        public static Color LightGreen => FromHex("#90EE90");
        public static Color DarkGreen => FromHex("#006400");
        public static Color DarkRed => FromHex("#8B0000");
        public static Color Maroon => FromHex("#800000");
        public static Color Magenta => FromHex("#FF00FF");
        public static Color Gold => FromHex("#FFD700");
        public static Color WhiteSmoke => FromHex("#F5F5F5");

        public static Color FromRgb(int r, int g, int b) => new Color(r / 255.0, g / 255.0, b / 255.0);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);

        /// <summary>#RGB, #ARGB, #RRGGBB or #AARRGGBB (the # may be left out).</summary>
        public static Color FromHex(string hex)
        {
            string h = hex.Trim().TrimStart('#');
            if (h.Length == 3 || h.Length == 4)
                h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => new string(c, 2)));
            if (h.Length == 6)
                h = "FF" + h;
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                return Default;
            return FromRgba((int)(argb >> 16) & 255, (int)(argb >> 8) & 255, (int)argb & 255, (int)(argb >> 24));
        }

        public string ToHex()
        {
            int Byte(double v) => (int)Math.Round(v * 255);
            return A >= 1 ? $"#{Byte(R):X2}{Byte(G):X2}{Byte(B):X2}" : $"#{Byte(A):X2}{Byte(R):X2}{Byte(G):X2}{Byte(B):X2}";
        }

        public Color MultiplyAlpha(double alpha) => new Color(R, G, B, A * alpha);

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public bool Equals(Color other) => IsDefault == other.IsDefault && R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (R, G, B, A, IsDefault).GetHashCode();
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
        public override string ToString() => IsDefault ? "Default" : ToHex();
    }

    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;

        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);

        public bool Equals(Thickness other) => Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
        public override bool Equals(object obj) => obj is Thickness other && Equals(other);
        public override int GetHashCode() => (Left, Top, Right, Bottom).GetHashCode();
        public static bool operator ==(Thickness left, Thickness right) => left.Equals(right);
        public static bool operator !=(Thickness left, Thickness right) => !left.Equals(right);
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill
    }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public class Easing
    {
        readonly Func<double, double> easingFunc;

        public Easing(Func<double, double> easingFunc)
        {
            this.easingFunc = easingFunc;
        }

        public double Ease(double v) => easingFunc(v);

        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI * 0.5));
        public static readonly Easing SinIn = new Easing(x => 1.0 - Math.Cos(x * Math.PI * 0.5));
        public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2.0 + 0.5);
        public static readonly Easing CubicIn = new Easing(x => x * x * x);
        public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1.0, 3.0) + 1.0);
        public static readonly Easing CubicInOut = new Easing(x => x < 0.5 ? Math.Pow(x * 2.0, 3.0) / 2.0 : (Math.Pow((x - 1) * 2.0, 3.0) + 2.0) / 2.0);
        public static readonly Easing BounceOut = new Easing(x => 1 - Math.Abs(Math.Cos(x * Math.PI * 2) * (1 - x)));
        public static readonly Easing BounceIn = new Easing(x => Math.Abs(Math.Cos((1 - x) * Math.PI * 2) * x));
        public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158 + 1) * x - 1.70158));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);

        public static implicit operator Easing(Func<double, double> func) => new Easing(func);
    }
}
