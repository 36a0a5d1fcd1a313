// Stand-in for Xamarin.Forms Color (Xamarin.Forms.Core): an RGBA colour with components 0..1, the named
// colours as public static fields (the app looks them up by name with reflection), FromHex/FromRgb/FromRgba
// and the text forms that XAML uses (names and #RGB, #ARGB, #RRGGBB, #AARRGGBB).
using System;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public struct Color : IEquatable<Color>
    {
        readonly bool isDefault;

        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r);
            G = Clamp(g);
            B = Clamp(b);
            A = Clamp(a);
            isDefault = false;
        }

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        public Color(double value) : this(value, value, value, 1)
        {
        }

        Color(bool isDefault)
        {
            R = G = B = A = -1;
            this.isDefault = isDefault;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public bool IsDefault => isDefault;

        public static Color Default => new Color(true);
        public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
        public static readonly Color AliceBlue = FromRgb(0xF0, 0xF8, 0xFF);
        public static readonly Color AntiqueWhite = FromRgb(0xFA, 0xEB, 0xD7);
        public static readonly Color Aqua = FromRgb(0x00, 0xFF, 0xFF);
        public static readonly Color Aquamarine = FromRgb(0x7F, 0xFF, 0xD4);
        public static readonly Color Azure = FromRgb(0xF0, 0xFF, 0xFF);
        public static readonly Color Beige = FromRgb(0xF5, 0xF5, 0xDC);
        public static readonly Color Bisque = FromRgb(0xFF, 0xE4, 0xC4);
        public static readonly Color Black = FromRgb(0x00, 0x00, 0x00);
        public static readonly Color BlanchedAlmond = FromRgb(0xFF, 0xEB, 0xCD);
        public static readonly Color Blue = FromRgb(0x00, 0x00, 0xFF);
        public static readonly Color BlueViolet = FromRgb(0x8A, 0x2B, 0xE2);
        public static readonly Color Brown = FromRgb(0xA5, 0x2A, 0x2A);
        public static readonly Color BurlyWood = FromRgb(0xDE, 0xB8, 0x87);
        public static readonly Color CadetBlue = FromRgb(0x5F, 0x9E, 0xA0);
        public static readonly Color Chartreuse = FromRgb(0x7F, 0xFF, 0x00);
        public static readonly Color Chocolate = FromRgb(0xD2, 0x69, 0x1E);
        public static readonly Color Coral = FromRgb(0xFF, 0x7F, 0x50);
        public static readonly Color CornflowerBlue = FromRgb(0x64, 0x95, 0xED);
        public static readonly Color Cornsilk = FromRgb(0xFF, 0xF8, 0xDC);
        public static readonly Color Crimson = FromRgb(0xDC, 0x14, 0x3C);
        public static readonly Color Cyan = FromRgb(0x00, 0xFF, 0xFF);
        public static readonly Color DarkBlue = FromRgb(0x00, 0x00, 0x8B);
        public static readonly Color DarkCyan = FromRgb(0x00, 0x8B, 0x8B);
        public static readonly Color DarkGoldenrod = FromRgb(0xB8, 0x86, 0x0B);
        public static readonly Color DarkGray = FromRgb(0xA9, 0xA9, 0xA9);
        public static readonly Color DarkGreen = FromRgb(0x00, 0x64, 0x00);
        public static readonly Color DarkKhaki = FromRgb(0xBD, 0xB7, 0x6B);
        public static readonly Color DarkMagenta = FromRgb(0x8B, 0x00, 0x8B);
        public static readonly Color DarkOliveGreen = FromRgb(0x55, 0x6B, 0x2F);
        public static readonly Color DarkOrange = FromRgb(0xFF, 0x8C, 0x00);
        public static readonly Color DarkOrchid = FromRgb(0x99, 0x32, 0xCC);
        public static readonly Color DarkRed = FromRgb(0x8B, 0x00, 0x00);
        public static readonly Color DarkSalmon = FromRgb(0xE9, 0x96, 0x7A);
        public static readonly Color DarkSeaGreen = FromRgb(0x8F, 0xBC, 0x8F);
        public static readonly Color DarkSlateBlue = FromRgb(0x48, 0x3D, 0x8B);
        public static readonly Color DarkSlateGray = FromRgb(0x2F, 0x4F, 0x4F);
        public static readonly Color DarkTurquoise = FromRgb(0x00, 0xCE, 0xD1);
        public static readonly Color DarkViolet = FromRgb(0x94, 0x00, 0xD3);
        public static readonly Color DeepPink = FromRgb(0xFF, 0x14, 0x93);
        public static readonly Color DeepSkyBlue = FromRgb(0x00, 0xBF, 0xFF);
        public static readonly Color DimGray = FromRgb(0x69, 0x69, 0x69);
        public static readonly Color DodgerBlue = FromRgb(0x1E, 0x90, 0xFF);
        public static readonly Color Firebrick = FromRgb(0xB2, 0x22, 0x22);
        public static readonly Color FloralWhite = FromRgb(0xFF, 0xFA, 0xF0);
        public static readonly Color ForestGreen = FromRgb(0x22, 0x8B, 0x22);
        public static readonly Color Fuchsia = FromRgb(0xFF, 0x00, 0xFF);
        public static readonly Color Gainsboro = FromRgb(0xDC, 0xDC, 0xDC);
        public static readonly Color GhostWhite = FromRgb(0xF8, 0xF8, 0xFF);
        public static readonly Color Gold = FromRgb(0xFF, 0xD7, 0x00);
        public static readonly Color Goldenrod = FromRgb(0xDA, 0xA5, 0x20);
        public static readonly Color Gray = FromRgb(0x80, 0x80, 0x80);
        public static readonly Color Green = FromRgb(0x00, 0x80, 0x00);
        public static readonly Color GreenYellow = FromRgb(0xAD, 0xFF, 0x2F);
        public static readonly Color Honeydew = FromRgb(0xF0, 0xFF, 0xF0);
        public static readonly Color HotPink = FromRgb(0xFF, 0x69, 0xB4);
        public static readonly Color IndianRed = FromRgb(0xCD, 0x5C, 0x5C);
        public static readonly Color Indigo = FromRgb(0x4B, 0x00, 0x82);
        public static readonly Color Ivory = FromRgb(0xFF, 0xFF, 0xF0);
        public static readonly Color Khaki = FromRgb(0xF0, 0xE6, 0x8C);
        public static readonly Color Lavender = FromRgb(0xE6, 0xE6, 0xFA);
        public static readonly Color LavenderBlush = FromRgb(0xFF, 0xF0, 0xF5);
        public static readonly Color LawnGreen = FromRgb(0x7C, 0xFC, 0x00);
        public static readonly Color LemonChiffon = FromRgb(0xFF, 0xFA, 0xCD);
        public static readonly Color LightBlue = FromRgb(0xAD, 0xD8, 0xE6);
        public static readonly Color LightCoral = FromRgb(0xF0, 0x80, 0x80);
        public static readonly Color LightCyan = FromRgb(0xE0, 0xFF, 0xFF);
        public static readonly Color LightGoldenrodYellow = FromRgb(0xFA, 0xFA, 0xD2);
        public static readonly Color LightGray = FromRgb(0xD3, 0xD3, 0xD3);
        public static readonly Color LightGreen = FromRgb(0x90, 0xEE, 0x90);
        public static readonly Color LightPink = FromRgb(0xFF, 0xB6, 0xC1);
        public static readonly Color LightSalmon = FromRgb(0xFF, 0xA0, 0x7A);
        public static readonly Color LightSeaGreen = FromRgb(0x20, 0xB2, 0xAA);
        public static readonly Color LightSkyBlue = FromRgb(0x87, 0xCE, 0xFA);
        public static readonly Color LightSlateGray = FromRgb(0x77, 0x88, 0x99);
        public static readonly Color LightSteelBlue = FromRgb(0xB0, 0xC4, 0xDE);
        public static readonly Color LightYellow = FromRgb(0xFF, 0xFF, 0xE0);
        public static readonly Color Lime = FromRgb(0x00, 0xFF, 0x00);
        public static readonly Color LimeGreen = FromRgb(0x32, 0xCD, 0x32);
        public static readonly Color Linen = FromRgb(0xFA, 0xF0, 0xE6);
        public static readonly Color Magenta = FromRgb(0xFF, 0x00, 0xFF);
        public static readonly Color Maroon = FromRgb(0x80, 0x00, 0x00);
        public static readonly Color MediumAquamarine = FromRgb(0x66, 0xCD, 0xAA);
        public static readonly Color MediumBlue = FromRgb(0x00, 0x00, 0xCD);
        public static readonly Color MediumOrchid = FromRgb(0xBA, 0x55, 0xD3);
        public static readonly Color MediumPurple = FromRgb(0x93, 0x70, 0xDB);
        public static readonly Color MediumSeaGreen = FromRgb(0x3C, 0xB3, 0x71);
        public static readonly Color MediumSlateBlue = FromRgb(0x7B, 0x68, 0xEE);
        public static readonly Color MediumSpringGreen = FromRgb(0x00, 0xFA, 0x9A);
        public static readonly Color MediumTurquoise = FromRgb(0x48, 0xD1, 0xCC);
        public static readonly Color MediumVioletRed = FromRgb(0xC7, 0x15, 0x85);
        public static readonly Color MidnightBlue = FromRgb(0x19, 0x19, 0x70);
        public static readonly Color MintCream = FromRgb(0xF5, 0xFF, 0xFA);
        public static readonly Color MistyRose = FromRgb(0xFF, 0xE4, 0xE1);
        public static readonly Color Moccasin = FromRgb(0xFF, 0xE4, 0xB5);
        public static readonly Color NavajoWhite = FromRgb(0xFF, 0xDE, 0xAD);
        public static readonly Color Navy = FromRgb(0x00, 0x00, 0x80);
        public static readonly Color OldLace = FromRgb(0xFD, 0xF5, 0xE6);
        public static readonly Color Olive = FromRgb(0x80, 0x80, 0x00);
        public static readonly Color OliveDrab = FromRgb(0x6B, 0x8E, 0x23);
        public static readonly Color Orange = FromRgb(0xFF, 0xA5, 0x00);
        public static readonly Color OrangeRed = FromRgb(0xFF, 0x45, 0x00);
        public static readonly Color Orchid = FromRgb(0xDA, 0x70, 0xD6);
        public static readonly Color PaleGoldenrod = FromRgb(0xEE, 0xE8, 0xAA);
        public static readonly Color PaleGreen = FromRgb(0x98, 0xFB, 0x98);
        public static readonly Color PaleTurquoise = FromRgb(0xAF, 0xEE, 0xEE);
        public static readonly Color PaleVioletRed = FromRgb(0xDB, 0x70, 0x93);
        public static readonly Color PapayaWhip = FromRgb(0xFF, 0xEF, 0xD5);
        public static readonly Color PeachPuff = FromRgb(0xFF, 0xDA, 0xB9);
        public static readonly Color Peru = FromRgb(0xCD, 0x85, 0x3F);
        public static readonly Color Pink = FromRgb(0xFF, 0xC0, 0xCB);
        public static readonly Color Plum = FromRgb(0xDD, 0xA0, 0xDD);
        public static readonly Color PowderBlue = FromRgb(0xB0, 0xE0, 0xE6);
        public static readonly Color Purple = FromRgb(0x80, 0x00, 0x80);
        public static readonly Color Red = FromRgb(0xFF, 0x00, 0x00);
        public static readonly Color RosyBrown = FromRgb(0xBC, 0x8F, 0x8F);
        public static readonly Color RoyalBlue = FromRgb(0x41, 0x69, 0xE1);
        public static readonly Color SaddleBrown = FromRgb(0x8B, 0x45, 0x13);
        public static readonly Color Salmon = FromRgb(0xFA, 0x80, 0x72);
        public static readonly Color SandyBrown = FromRgb(0xF4, 0xA4, 0x60);
        public static readonly Color SeaGreen = FromRgb(0x2E, 0x8B, 0x57);
        public static readonly Color SeaShell = FromRgb(0xFF, 0xF5, 0xEE);
        public static readonly Color Sienna = FromRgb(0xA0, 0x52, 0x2D);
        public static readonly Color Silver = FromRgb(0xC0, 0xC0, 0xC0);
        public static readonly Color SkyBlue = FromRgb(0x87, 0xCE, 0xEB);
        public static readonly Color SlateBlue = FromRgb(0x6A, 0x5A, 0xCD);
        public static readonly Color SlateGray = FromRgb(0x70, 0x80, 0x90);
        public static readonly Color Snow = FromRgb(0xFF, 0xFA, 0xFA);
        public static readonly Color SpringGreen = FromRgb(0x00, 0xFF, 0x7F);
        public static readonly Color SteelBlue = FromRgb(0x46, 0x82, 0xB4);
        public static readonly Color Tan = FromRgb(0xD2, 0xB4, 0x8C);
        public static readonly Color Teal = FromRgb(0x00, 0x80, 0x80);
        public static readonly Color Thistle = FromRgb(0xD8, 0xBF, 0xD8);
        public static readonly Color Tomato = FromRgb(0xFF, 0x63, 0x47);
        public static readonly Color Turquoise = FromRgb(0x40, 0xE0, 0xD0);
        public static readonly Color Violet = FromRgb(0xEE, 0x82, 0xEE);
        public static readonly Color Wheat = FromRgb(0xF5, 0xDE, 0xB3);
        public static readonly Color White = FromRgb(0xFF, 0xFF, 0xFF);
        public static readonly Color WhiteSmoke = FromRgb(0xF5, 0xF5, 0xF5);
        public static readonly Color Yellow = FromRgb(0xFF, 0xFF, 0x00);
        public static readonly Color YellowGreen = FromRgb(0x9A, 0xCD, 0x32);

        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
        public static Color FromUint(uint argb) =>
            FromRgba((int)((argb >> 16) & 0xff), (int)((argb >> 8) & 0xff), (int)(argb & 0xff), (int)(argb >> 24));

        public static Color FromHex(string hex)
        {
            if (hex == null) throw new ArgumentNullException(nameof(hex));
            var digits = hex.Trim().TrimStart('#');
            // A digit that isn't hex makes int.Parse throw FormatException, whereas Xamarin.Forms
            // FromHex reads such a digit as 0.
            int Nibble(int i) => int.Parse(new string(digits[i], 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int Byte(int i) => int.Parse(digits.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            switch (digits.Length)
            {
                case 3: return FromRgb(Nibble(0), Nibble(1), Nibble(2));
                case 4: return FromRgba(Nibble(1), Nibble(2), Nibble(3), Nibble(0));
                case 6: return FromRgb(Byte(0), Byte(2), Byte(4));
                case 8: return FromRgba(Byte(2), Byte(4), Byte(6), Byte(0));
                default: return Default;
            }
        }

        // "Red", "Color.Red", "#80FF0000", "Default"
        internal static Color FromText(string text)
        {
            // Only names, a "Color." prefix, Default and the hex forms are read. Xamarin.Forms'
            // ColorTypeConverter also accepts rgb(), rgba(), hsl() and hsla() text, which throws
            // FormatException here.
            var value = text.Trim();
            if (value.StartsWith("#", StringComparison.Ordinal)) return FromHex(value);
            if (value.StartsWith("Color.", StringComparison.Ordinal)) value = value.Substring(6);
            if (string.Equals(value, "Default", StringComparison.OrdinalIgnoreCase)) return Default;
            foreach (var field in typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (field.FieldType == typeof(Color) && string.Equals(field.Name, value, StringComparison.OrdinalIgnoreCase))
                    return (Color)field.GetValue(null);
            throw new FormatException($"Cannot convert \"{text}\" into Xamarin.Forms.Color");
        }

        public Color MultiplyAlpha(double alpha) => new Color(R, G, B, A * alpha);

        public string ToHex()
        {
            int C(double v) => (int)Math.Round(v * 255);
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", C(A), C(R), C(G), C(B));
        }

        public bool Equals(Color other) => isDefault == other.isDefault && R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (R, G, B, A, isDefault).GetHashCode();
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        /// <summary>
        /// Gives "Default" or the #AARRGGBB text, unlike Xamarin.Forms, whose ToString lists A, R,
        /// G, B, Hue, Saturation and Luminosity.
        /// </summary>
        public override string ToString() => isDefault ? "Default" : ToHex();

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
