/*
 * Value classes for how shapes are painted: a fill colour, a pen with thickness, dash type and
 * line caps, and a font with face, size, colours, style flags and weight, each with a Clone.
 * LineTypeCollections turns a LineType into the dash lengths to draw, with Solid as no dashes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Drawio.Media
{
    public class Fill
    {
        public Fill()
        {
        }

        public Fill(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public Fill Clone() => new Fill(Color);
    }

    /// <summary>
    /// Dash patterns; the order is fixed (pickers index the styles by value).
    /// </summary>
    public enum LineType
    {
        Solid = 0,
        Dash5x5 = 1,
        Dash3x3 = 2,
        DashDot = 3
    }

    public enum LineCap
    {
        Flat,
        Square,
        Round,
        Triangle
    }

    public static class LineTypeCollections
    {
        public static IEnumerable<double> Dash5x5 => new double[] { 5, 5 };
        public static IEnumerable<double> Dash3x3 => new double[] { 3, 3 };
        public static IEnumerable<double> DashDot => new double[] { 6, 3, 1, 3 };

        /// <summary>
        /// Each named pattern is a new array on every read; any LineType value not listed, Solid
        /// included, gives an empty sequence.
        /// </summary>
        public static IEnumerable<double> Get(LineType type)
        {
            switch (type)
            {
                case LineType.Dash5x5: return Dash5x5;
                case LineType.Dash3x3: return Dash3x3;
                case LineType.DashDot: return DashDot;
                default: return Array.Empty<double>();
            }
        }
    }

    public class Pen
    {
        public Pen()
        {
        }

        public Pen(Color color, double thickness, LineType lineType = LineType.Solid)
        {
            Color = color;
            Thickness = thickness;
            LineType = lineType;
        }

        public Color Color { get; set; } = Colors.Black;
        public double Thickness { get; set; } = 1;
        public LineType LineType { get; set; }
        public LineCap StartCap { get; set; } = LineCap.Flat;
        public LineCap EndCap { get; set; } = LineCap.Flat;

        /// <summary>
        /// Pen and Font are copied with MemberwiseClone; their members are value types or strings,
        /// so changing a clone leaves the original alone.
        /// </summary>
        public Pen Clone() => (Pen)MemberwiseClone();
    }

    /// <summary>
    /// Styles combine by bit, e.g. Bold | Italic = 3; Normal is another name for None.
    /// </summary>
    [Flags]
    public enum FontStyles
    {
        None = 0,
        Normal = None,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikethrough = 8
    }

    /// <summary>
    /// The values follow the 100 to 950 weight scale, with aliases sharing a value, e.g. Light 300,
    /// Normal and Regular 400.
    /// </summary>
    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        UltraLight = 200,
        Light = 300,
        Normal = 400,
        Regular = 400,
        Medium = 500,
        DemiBold = 600,
        SemiBold = 600,
        Bold = 700,
        ExtraBold = 800,
        UltraBold = 800,
        Black = 900,
        Heavy = 900,
        ExtraBlack = 950,
        UltraBlack = 950
    }

    public class Font
    {
        public Font()
        {
        }

        public Font(string face, double size, Color foreground, Color background, FontStyles style, FontWeight weight)
        {
            Face = face;
            Size = size;
            Foreground = foreground;
            Background = background;
            Style = style;
            Weight = weight;
        }

        public string Face { get; set; } = "Arial";
        public double Size { get; set; } = 12;
        public Color Foreground { get; set; } = Colors.Black;
        public Color Background { get; set; } = Colors.Transparent;
        public FontStyles Style { get; set; }
        public FontWeight Weight { get; set; } = FontWeight.Normal;

        /// <summary>
        /// IsBold reads only the Bold style flag; Weight is not consulted, so a Font with Weight
        /// Bold and no Bold flag reports false.
        /// </summary>
        [JsonIgnore] public bool IsBold => Style.HasFlag(FontStyles.Bold);

        public Font Clone() => (Font)MemberwiseClone();
    }
}
