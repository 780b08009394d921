/*
 * Holds an ARGB colour that packs into one 32-bit number with alpha in the top byte, is read from
 * and written as hex text, and is compared by that number. Colors gives common named colours, each
 * built anew on every read.
 */
using System;
using System.Globalization;

namespace Drawio.Media
{
    /// <summary>
    /// ARGB colour. A mutable struct: changing A on a copy leaves the stored colour alone.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
            => new Color { A = a, R = r, G = g, B = b };

        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        /// <summary>
        /// Shifts take each byte out of the word; for example 0x80FF0000 gives A 128, R 255, G 0, B
        /// 0.
        /// </summary>
        public static Color FromUInt32(uint argb)
            => FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

        public uint ToUInt32() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;

        /// <summary>
        /// "AARRGGBB" in upper case, without a leading '#'.
        /// </summary>
        public string ToHexString() => ToUInt32().ToString("X8", CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads "#AARRGGBB", "#RRGGBB" or the same without '#'.
        /// </summary>
        public static Color Parse(string s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));
            s = s.TrimStart('#');
            // The text is parsed before its length is checked, so non-hex text throws from
            // uint.Parse; a six-digit value gets alpha 255, e.g. "#336699" becomes 0xFF336699, and
            // any length other than 6 or 8 throws FormatException.
            uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (s.Length == 6)
                v |= 0xFF000000;
            else if (s.Length != 8)
                throw new FormatException(s);
            return FromUInt32(v);
        }

        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        /// <summary>
        /// Equality and the hash both use the packed value, so two colours are equal exactly when
        /// all four bytes match, and equal colours share a hash.
        /// </summary>
        public bool Equals(Color other) => ToUInt32() == other.ToUInt32();
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => (int)ToUInt32();
        public override string ToString() => "#" + ToHexString();
    }

    public static class Colors
    {
        /// <summary>
        /// Transparent is white with alpha 0, so under == it differs from FromArgb(0, 0, 0, 0).
        /// </summary>
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
        public static Color Black => Color.FromRgb(0, 0, 0);
        public static Color White => Color.FromRgb(255, 255, 255);
        public static Color Red => Color.FromRgb(255, 0, 0);
        public static Color Green => Color.FromRgb(0, 128, 0);
        public static Color Blue => Color.FromRgb(0, 0, 255);
        public static Color Yellow => Color.FromRgb(255, 255, 0);
        public static Color Gray => Color.FromRgb(128, 128, 128);
        public static Color Silver => Color.FromRgb(192, 192, 192);
        public static Color Gainsboro => Color.FromRgb(220, 220, 220);
        public static Color LightYellow => Color.FromRgb(255, 255, 224);
    }
}
