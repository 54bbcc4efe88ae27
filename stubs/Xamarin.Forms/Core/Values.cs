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
        public static Color Transparent => new Color(1, 1, 1, 0);
        public static Color Black => FromHex("#000000");
        public static Color White => FromHex("#FFFFFF");
        public static Color Red => FromHex("#FF0000");
        public static Color Green => FromHex("#008000");
        public static Color Blue => FromHex("#0000FF");
        public static Color Yellow => FromHex("#FFFF00");
        public static Color Orange => FromHex("#FFA500");
        public static Color Gray => FromHex("#808080");
        public static Color LightGray => FromHex("#D3D3D3");

        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);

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

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public bool Equals(Color other) => IsDefault == other.IsDefault && R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (R, G, B, A, IsDefault).GetHashCode();
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
        /// <summary>
        /// Gives "Default" or the hex form. Xamarin.Forms' Color.ToString instead lists the A, R, G
        /// and B components with hue, saturation and luminosity.
        /// </summary>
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
            // A null function is accepted here and fails only on the first Ease call.
            // Xamarin.Forms' Easing throws ArgumentNullException in the constructor.
            this.easingFunc = easingFunc;
        }

        public double Ease(double v) => easingFunc(v);

        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI * 0.5));
        public static readonly Easing SinIn = new Easing(x => 1.0 - Math.Cos(x * Math.PI * 0.5));
        public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158 + 1) * x - 1.70158));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);
    }
}
