/*
 * Defines the simple shapes (rectangle, ellipse, hub and inversion marks, text, image and arc) as
 * Shape subclasses. Each one sends Apply and CreateUIElement back to the visitor or factory
 * overload for its own type. Geometry stays in the base class except where a type needs its own:
 * the ellipse hit test, the centre accessors of the two marks, and text sizing and label
 * placement. The CopyShape overrides take the base copy, then replace the font with its Clone and
 * the points with new _Point instances.
 */
using System;
using System.Collections.Generic;
using Drawio.Media;
using Newtonsoft.Json;

namespace Drawio.Shapes
{
    public class RectShape : Shape
    {
        public RectShape()
        {
        }

        public RectShape(double x, double y, double width, double height)
            : base(x, y, width, height)
        {
        }

        /// <summary>
        /// Inside the subclass, this has the static type RectShape, which binds the matching Visit
        /// overload; each class below repeats this pair.
        /// </summary>
        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    public class ElliShape : Shape
    {
        public ElliShape()
        {
        }

        public ElliShape(double x, double y, double width, double height)
            : base(x, y, width, height)
        {
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);

        protected override bool HitLocal(_Point p, double tolerance)
        {
            // Each radius grows by tolerance. For Width 20, Height 10 and tolerance 2: rx = 12, ry
            // = 7, and a point 12 right of the centre gives 144/144 + 0 = 1, a hit.
            double rx = Width / 2 + tolerance, ry = Height / 2 + tolerance;
            double dx = p.x - (X + Width / 2), dy = p.y - (Y + Height / 2);
            // The positive-radius checks keep a zero radius out of the divisor.
            return rx > 0 && ry > 0 && (dx * dx) / (rx * rx) + (dy * dy) / (ry * ry) <= 1;
        }
    }

    /// <summary>
    /// Small round mark where connectors of one source jack branch.
    /// </summary>
    public class HubShape : Shape
    {
        public const double Size = 6;

        public HubShape()
        {
            // A 6 by 6 mark with its pin at (3, 3), its middle.
            Width = Height = Size;
            PinX = PinY = Size / 2;
            Selectable = false;
        }

        /// <summary>
        /// Preview position used while a drag is shown.
        /// </summary>
        [JsonIgnore] public double tempx { get; set; }
        [JsonIgnore] public double tempy { get; set; }

        [JsonIgnore]
        public _Point Center
        {
            // Setting Center to (10, 10) on a 6 by 6 hub puts X, Y at (7, 7).
            get => new _Point(X + Width / 2, Y + Height / 2);
            set
            {
                X = value.x - Width / 2;
                Y = value.y - Height / 2;
            }
        }

        [JsonIgnore]
        public _Point TempCenter
        {
            // Same mapping over tempx and tempy, so a drag preview can move the hub without
            // changing X and Y.
            get => new _Point(tempx + Width / 2, tempy + Height / 2);
            set
            {
                tempx = value.x - Width / 2;
                tempy = value.y - Height / 2;
            }
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    /// <summary>
    /// Inversion mark drawn at the end of a connector.
    /// </summary>
    public class InvShape : Shape
    {
        public const double Size = 6;

        public InvShape()
        {
            Width = Height = Size;
            PinX = PinY = Size / 2;
            Selectable = false;
        }

        [JsonIgnore]
        public _Point Center
        {
            get => new _Point(X + Width / 2, Y + Height / 2);
            set
            {
                // ConnShape.Route sets this to the last route point, centring the mark on the
                // connector's end.
                X = value.x - Width / 2;
                Y = value.y - Height / 2;
            }
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    /// <summary>
    /// Powers of two, so values combine bitwise: Underline | Strikethrough = 12.
    /// </summary>
    [Flags]
    public enum TextDecorations
    {
        None = 0,
        Baseline = 1,
        OverLine = 2,
        Strikethrough = 4,
        Underline = 8
    }

    public class TextShape : Shape
    {
        public TextShape()
        {
            Fill = new Fill(Colors.Transparent);
        }

        /// <summary>
        /// Chaining to this() first keeps the transparent fill; the size stays unset until Measure
        /// runs.
        /// </summary>
        public TextShape(double x, double y, string text, Font font) : this()
        {
            X = x;
            Y = y;
            this.text = text;
            this.font = font;
        }

        public string text = string.Empty;
        public Font font = new Font();

        /// <summary>
        /// Offset of a label from the place its parent gives it.
        /// </summary>
        public _Point margin = new _Point(0, 0);

        public Color Background { get; set; } = Colors.Transparent;

        [JsonIgnore] public Rect MarkerBound => new Rect(X, Y, Width, Height);

        /// <summary>
        /// Sizes the shape to its text; the pin stays in the middle.
        /// </summary>
        public void Measure(TextMeter meter)
        {
            // Without a meter the size stays as it is.
            if (meter == null)
                return;
            var r = meter(text ?? string.Empty, font);
            // The pin shifts by half the size change to stay centred: Width 40 measured as 60
            // moves PinX from 20 to 30.
            PinX += (r.Width - Width) / 2;
            PinY += (r.Height - Height) / 2;
            Width = r.Width;
            Height = r.Height;
        }

        /// <summary>
        /// A label keeps its offset from its parent and its own size.
        /// </summary>
        public override Rect GetSizeFromParent(Rect parentBound)
        {
            if (Parent == null)
                return Bound;
            var pb = Parent.Bound;
            // The label's offset from its parent's old top-left is added to the new top-left. With
            // the parent moved from (0, 0) to (50, 20), a label at (5, 8) goes to (55, 28). The
            // size is kept, so resizing the parent never stretches text.
            return new Rect(parentBound.X + (X - pb.X), parentBound.Y + (Y - pb.Y), Width, Height);
        }

        public override Shape CopyShape()
        {
            var c = (TextShape)base.CopyShape();
            // A null font or margin stays null in the copy.
            c.font = font?.Clone();
            c.margin = margin == null ? null : new _Point(margin);
            return c;
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    /// <summary>
    /// Picture shape. Bytes holds the encoded image.
    /// </summary>
    public class ImageShape : Shape
    {
        public byte[] Bytes { get; set; }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    /// <summary>
    /// Elliptic arc from BeginPoint to EndPoint (relative to X/Y) with radii Width/2 and Height/2.
    /// </summary>
    public class ArcShape : Shape
    {
        public _Point BeginPoint { get; set; } = new _Point();
        public _Point EndPoint { get; set; } = new _Point();
        public bool IsLargeArc { get; set; }
        public bool IsClosed { get; set; }
        public bool IsFilled { get; set; }

        public override Shape CopyShape()
        {
            var c = (ArcShape)base.CopyShape();
            // New instances, so moving the copy's ends leaves the original arc unchanged.
            c.BeginPoint = new _Point(BeginPoint);
            c.EndPoint = new _Point(EndPoint);
            return c;
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
