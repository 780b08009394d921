using System;
using Newtonsoft.Json;

namespace Drawio
{
    /// <summary>
    /// Mutable rectangle in page pixels. A struct, so a copy can be changed without touching the
    /// bound it came from.
    /// </summary>
    public struct Rect : IEquatable<Rect>
    {
        public Rect(double x, double y, double width, double height)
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

        [JsonIgnore] public double Left => X;
        [JsonIgnore] public double Top => Y;
        [JsonIgnore] public double Right => X + Width;
        [JsonIgnore] public double Bottom => Y + Height;

        /// <summary>
        /// The empty "no bound" value; no real bound has a negative size.
        /// </summary>
        public static Rect NullRect => new Rect(0, 0, -1, -1);

        [JsonIgnore] public bool IsNull => Width < 0 || Height < 0;

        /// <summary>
        /// Rectangle spanned by two corner points in any order. With constrain (Shift held) the
        /// rectangle becomes a square of the larger side, growing away from the first point.
        /// </summary>
        public static Rect Normalize(double x1, double y1, double x2, double y2, bool constrain)
        {
            double w = Math.Abs(x2 - x1);
            double h = Math.Abs(y2 - y1);
            if (constrain)
            {
                double side = Math.Max(w, h);
                x2 = x2 >= x1 ? x1 + side : x1 - side;
                y2 = y2 >= y1 ? y1 + side : y1 - side;
                w = h = side;
            }
            return new Rect(Math.Min(x1, x2), Math.Min(y1, y2), w, h);
        }

        public bool Contains(double x, double y)
            => x >= X && x <= X + Width && y >= Y && y <= Y + Height;

        public bool Contains(Rect r)
            => r.X >= X && r.Y >= Y && r.Right <= Right && r.Bottom <= Bottom;

        /// <summary>
        /// Smallest rectangle holding both; a NullRect side is ignored.
        /// </summary>
        public static Rect Union(Rect a, Rect b)
        {
            if (a.IsNull)
                return b;
            if (b.IsNull)
                return a;
            double l = Math.Min(a.X, b.X), t = Math.Min(a.Y, b.Y);
            return new Rect(l, t, Math.Max(a.Right, b.Right) - l, Math.Max(a.Bottom, b.Bottom) - t);
        }

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect other)
            => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public override string ToString() => $"{X}, {Y}, {Width}, {Height}";
    }

    /// <summary>
    /// A point with public fields, so that callers can pass a coordinate by ref.
    /// </summary>
    public class _Point
    {
        public double x;
        public double y;

        public _Point()
        {
        }

        public _Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public _Point(_Point p) : this(p.x, p.y)
        {
        }

        public bool Eq(_Point p) => p != null && p.x == x && p.y == y;

        public void Deconstruct(out double x, out double y)
        {
            x = this.x;
            y = this.y;
        }

        public override string ToString() => $"{x}, {y}";
    }
}
