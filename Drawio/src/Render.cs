/*
 * Keeps an Avalonia Canvas in step with the model shapes of a Page. Public calls such as Add,
 * Insert, Move, Size, SizeFromGroup, Rotate and Update check their argument and pass the shape to
 * Visitor through shape.Apply, with an ApplyMode and any extra value; Visitor is built with this
 * Render. A full redraw clears the canvas and maps the page's top-level shapes again in list
 * order. Hit tests, position queries and the Update helpers find a visual through shape.Visual, or
 * through the DataContext of the element under a point. Rotations are built as matrices that chain
 * each shape's own turn with the turns of its enclosing groups.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Drawio.Media;
using Drawio.Shapes;
using Drawio.Widgets;
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;

namespace Drawio
{
    public partial class Render
    {
        /// <summary>
        /// Distinct TextBlock type used for shape text (SetFont takes it) and for the off-canvas
        /// measurer.
        /// </summary>
        public class TextComponent : TextBlock
        {
        }

        /// <summary>
        /// Tells Visitor which operation to run. The extra Apply argument depends on the mode:
        /// Insert passes an int index, Move a Point holding the delta, Size a Rect, SizeGroup a
        /// List of Rect and Rotate an int angle.
        /// </summary>
        private enum ApplyMode
        {
            None = 0,
            Map = 1,
            Insert = 2,
            Move = 3,
            Size = 4,
            Update = 5,
            Rotate = 6,
            SizeGroup = 7
        }

        private const int Arranged = 1;
        /// <summary>
        /// Integer division makes HitTestLimit / 2 equal 3, so probes in GetShapeFromPoint reach 3
        /// px on each side of the point.
        /// </summary>
        private readonly int HitTestLimit = 7;
        /// <summary>
        /// Static, so it applies to every Render. When true, group shapes get a half-transparent
        /// fill; otherwise SetFill leaves them unfilled.
        /// </summary>
        public static bool GroupVisible;
        // полотно визуализации
        private Page page;
        /// <summary>
        /// Every mapped shape's visual is a child of this canvas. RemoveAll clears all of them at
        /// once.
        /// </summary>
        private readonly Canvas canvas;
        /// <summary>
        /// Never added to the canvas. It is reused by GetTextSize, which resets text, style, size,
        /// weight and family before each measurement.
        /// </summary>
        private readonly TextComponent measurer = new TextComponent() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        private readonly Visitor visitor;


        /// <summary>
        /// A null canvas throws. Nothing is drawn until Page is assigned.
        /// </summary>
        public Render(Canvas canvas)
        {
            this.canvas = canvas ?? throw new System.ArgumentNullException("canvas");
            visitor = new Visitor(this);
        }

        /// <summary>
        /// Rebuilds every visual from the current page; MapAll throws when no page is set.
        /// </summary>
        public void RestoreMirror()
        {
            RemoveAll(); MapAll();
        }

        public Page Page
        {
            get
            {
                return page;
            }
            // When the canvas already has children, it is cleared, the new page is stored and then
            // mapped; MapAll requires a non-null page. With an empty canvas, null only clears and
            // any other page is mapped.
            set
            {
                if (canvas.Children.Count > 0)
                {
                    RemoveAll();
                    page = value;
                    MapAll();
                }
                else
                {
                    page = value;
                    if (page == null)
                    {
                        RemoveAll();
                    }
                    else
                    {
                        MapAll();
                    }
                }
            }
        }

        /// <summary>
        /// The shape argument is not read. Clearing and remapping in page.Shapes order makes the
        /// canvas stacking follow the list order, since later children draw on top.
        /// </summary>
        public void OrderShape(Shape shape)
        {
            RemoveAll(); MapAll();
        }

        public void _FullRedraw()
        {
            RemoveAll(); MapAll();
        }
        /// <summary>
        /// Maps one shape (ApplyMode.Map) without clearing the canvas. InversionOn uses it to draw
        /// an inversion marker.
        /// </summary>
        public void Add(Shape shape)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            shape.Apply(visitor, ApplyMode.Map);
        }

        /// <summary>
        /// Only a negative index is rejected here. The index goes to Visitor unchanged, so any
        /// upper bound is checked there.
        /// </summary>
        public void Insert(Shape shape, int index)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            if (index < 0)
            {
                throw new System.ArgumentException("index < 0");
            }
            shape.Apply(visitor, ApplyMode.Insert, index);
        }

        /// <summary>
        /// Removes only the canvas child. shape.Visual is left as it is here.
        /// </summary>
        public void Remove(Shape shape)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            var control = ElementFromShape(shape);
            canvas.Children.Remove(control as Control);
        }

        /// <summary>
        /// Returns null for a shape that has no visual yet. A Visual that is not an InputElement
        /// throws a plain Exception, so callers can rely on a non-null result being an
        /// InputElement.
        /// </summary>
        internal InputElement ElementFromShape(Shape shape)
        {
            if (shape.Visual == null)
            {
                return null;
            }

            if (shape.Visual is InputElement res)
            {
                return res;
            }

            throw new Exception();
        }

        /// <summary>
        /// Shapes whose Grid is set are skipped at this level; only those with a null Grid are
        /// mapped directly, in list order.
        /// </summary>
        private void MapAll()
        {
            if (page == null)
            {
                throw new Exception("page == null");
            }

            page.Shapes.ForEach(s=> { if (s.Grid == null) s.Apply(visitor, ApplyMode.Map); });
        }

        /// <summary>
        /// Clears visuals only; the page and its shapes are untouched.
        /// </summary>
        private void RemoveAll()
        {
            canvas.Children.Clear();
        }

        /// <summary>
        /// Group shapes get no fill unless GroupVisible is set. In that case the model colour's
        /// alpha is replaced, so an opaque fill (alpha 255) becomes 128.
        /// </summary>
        private void SetFill(Avalonia.Controls.Shapes.Shape shape, Shape sh)
        {
            if (sh is GroupShape)
            {
                if (GroupVisible)
                {
                    var fc = sh.Fill.Color;
                    fc.A = 128;  // 50% shape with Fill
                    shape.Fill = new SolidColorBrush(Helper.ToSys(fc));
                }
                return;
            }
            shape.Fill = new SolidColorBrush(Helper.ToSys(sh.Fill.Color));

        }

        /// <summary>
        /// Snapshot of the first selected shape's fill colour. Calls are meant as Store, then any
        /// number of TryChange previews, then Restore.
        /// </summary>
        Drawio.Media.Color storeColor;
        /// <summary>
        /// Reads selected[0] only, so an empty list throws.
        /// </summary>
        public void StoreTryChangeFillColor(List<Shape> selected)
        {
            storeColor = selected[0].Fill.Color;
        }
        /// <summary>
        /// Preview only: the visual's brush changes while the model Fill stays as it was. Only the
        /// first selected shape is affected. A visual that is not an Avalonia shape (such as text)
        /// is left alone.
        /// </summary>
        public void TryChangeFillColor(Avalonia.Media.Color color,  List<Shape> selected )
        {
            if (ElementFromShape(selected[0]) is Avalonia.Controls.Shapes.Shape el)
            {
                el.Fill = new SolidColorBrush(color) ;               
            }
        }

        /// <summary>
        /// Puts back the colour saved by StoreTryChangeFillColor, which must have run first for
        /// this selection.
        /// </summary>
        public void RestoreTryChangeFillColor(List<Shape> selected)
        {
            if (ElementFromShape(selected[0]) is Avalonia.Controls.Shapes.Shape el)
            {
                el.Fill = new SolidColorBrush(Helper.ToSys(storeColor));
            }
        }

        /// <summary>
        /// Adds the connector's inversion visual only if one exists and is not yet mapped, so
        /// repeated calls do not add duplicates.
        /// </summary>
        public void InversionOn(ConnShape conn)
        {
            if (conn.inversion != null)
            {
                if (ElementFromShape(conn.inversion) == null)
                {

                    Add(conn.inversion);
                }
            }
        }
        /// <summary>
        /// Removes the inversion visual only when it is present.
        /// </summary>
        public void InversionOff(ConnShape conn)
        {
            if (conn.inversion != null)
            {
                if (ElementFromShape(conn.inversion) != null)
                {

                    Remove(conn.inversion);
                }
            }
        }
        /// <summary>
        /// A null Pen throws (reported as "sh"). Groups keep no stroke. An unlisted LineType leaves
        /// the current dash array as it is. Only StartCap is read: Flat and Square map directly and
        /// every other cap becomes Round.
        /// </summary>
        private void SetStroke(Avalonia.Controls.Shapes.Shape shape, Shape sh)
        {
            if (sh.Pen == null)
            {
                throw new System.ArgumentNullException("sh");
            }
            if (sh is GroupShape)
            {
                return;
            }
            var color = sh.Pen.Color;
            shape.Stroke = new SolidColorBrush(Helper.ToSys(color));
            switch (sh.Pen.LineType)
            {
                case LineType.Solid: shape.StrokeDashArray = null; break;
                case LineType.Dash5x5: shape.StrokeDashArray = new AvaloniaList<double>(LineTypeCollections.Dash5x5); break;
                case LineType.Dash3x3: shape.StrokeDashArray = new AvaloniaList<double>(LineTypeCollections.Dash3x3); break;
                case LineType.DashDot: shape.StrokeDashArray = new AvaloniaList<double>(LineTypeCollections.DashDot); break;
            }
            shape.StrokeThickness = sh.Pen.Thickness;
            switch (sh.Pen.StartCap)
            {
                case LineCap.Flat:
                    shape.StrokeLineCap = Avalonia.Media.PenLineCap.Flat;
                    break;
                case LineCap.Square:
                    shape.StrokeLineCap = Avalonia.Media.PenLineCap.Square;
                    break;
                default:
                    shape.StrokeLineCap = Avalonia.Media.PenLineCap.Round;
                    break;
            }
        }

        /// <summary>
        /// Weight here comes from the Bold style flag only, while GetTextSize measures with
        /// font.Weight.
        /// </summary>
        private void SetFont(TextComponent tc, TextShape ts)
        {
            tc.FontFamily = new FontFamily(ts.font.Face);
            tc.FontSize = ts.font.Size;
            tc.Foreground = new SolidColorBrush(Helper.ToSys(ts.font.Foreground));
            tc.Background = new SolidColorBrush(Helper.ToSys(ts.font.Background));
            if (ts.font.Style.HasFlag(FontStyles.Bold))
            {
                tc.FontWeight = Avalonia.Media.FontWeight.Bold;
            }
            else
            {
                tc.FontWeight = Avalonia.Media.FontWeight.Normal;
            }
            if (ts.font.Style.HasFlag(FontStyles.Italic))
            {
                tc.FontStyle = Avalonia.Media.FontStyle.Italic;
            }
            else
            {
                tc.FontStyle = Avalonia.Media.FontStyle.Normal;
            }
            // Decorations are reset first so an underline or strike from an earlier apply does not
            // linger. The collection is created on the first flag that needs it and is shared by
            // both.
            tc.TextDecorations = null;
            if (ts.font.Style.HasFlag(FontStyles.Underline))
            {
                if (tc.TextDecorations == null)
                {
                    tc.TextDecorations = new TextDecorationCollection();
                }
                tc.TextDecorations.Add(new TextDecoration() { Location = TextDecorationLocation.Underline });
            }
            if (ts.font.Style.HasFlag(FontStyles.Strikethrough))
            {
                if (tc.TextDecorations == null)
                {
                    tc.TextDecorations = new TextDecorationCollection();
                }
                tc.TextDecorations.Add(new TextDecoration() { Location = TextDecorationLocation.Strikethrough });
            }
        }

        /// <summary>
        /// The origin is absolute, in the element's own coordinates, so (cx, cy) is the pivot.
        /// RotateTransform takes degrees.
        /// </summary>
        private void SetAngle(InputElement element, int angle, int cx, int cy)
        {
            element.RenderTransformOrigin = new RelativePoint(new Avalonia.Point(cx, cy), RelativeUnit.Absolute);
            element.RenderTransform = new RotateTransform(angle);
        }

        /// <summary>
        /// Checks each value in turn. Anything unmatched, UltraLight included, falls through to
        /// UltraLight.
        /// </summary>
        private Avalonia.Media.FontWeight ToSystem(Drawio.Media.FontWeight s)
        {
            if (s == Drawio.Media.FontWeight.Black) return Avalonia.Media.FontWeight.Black;
            if (s == Drawio.Media.FontWeight.Bold) return Avalonia.Media.FontWeight.Bold;
            if (s == Drawio.Media.FontWeight.DemiBold) return Avalonia.Media.FontWeight.DemiBold;
            if (s == Drawio.Media.FontWeight.ExtraBlack) return Avalonia.Media.FontWeight.ExtraBlack;
            if (s == Drawio.Media.FontWeight.ExtraBold) return Avalonia.Media.FontWeight.ExtraBold;
            if (s == Drawio.Media.FontWeight.ExtraLight) return Avalonia.Media.FontWeight.ExtraLight;
            if (s == Drawio.Media.FontWeight.Heavy) return Avalonia.Media.FontWeight.Heavy;
            if (s == Drawio.Media.FontWeight.Light) return Avalonia.Media.FontWeight.Light;
            if (s == Drawio.Media.FontWeight.Medium) return Avalonia.Media.FontWeight.Medium;
            if (s == Drawio.Media.FontWeight.Normal) return Avalonia.Media.FontWeight.Normal;
            if (s == Drawio.Media.FontWeight.Regular) return Avalonia.Media.FontWeight.Regular;
            if (s == Drawio.Media.FontWeight.SemiBold) return Avalonia.Media.FontWeight.SemiBold;
            if (s == Drawio.Media.FontWeight.Thin) return Avalonia.Media.FontWeight.Thin;
            if (s == Drawio.Media.FontWeight.UltraBlack) return Avalonia.Media.FontWeight.UltraBlack;
            if (s == Drawio.Media.FontWeight.UltraBold) return Avalonia.Media.FontWeight.UltraBold;
            return Avalonia.Media.FontWeight.UltraLight;

        }


        /// <summary>
        /// A flag test, as SetFont draws the text: any style with Italic maps to Italic, every
        /// other one (Bold, Underline, Strikethrough) to Normal.
        /// </summary>
        private Avalonia.Media.FontStyle ToSystem(Drawio.Media.FontStyles s) 
        {
            if (s == FontStyles.None)
            {
                return Avalonia.Media.FontStyle.Normal;
            }
            else if (s.HasFlag(FontStyles.Italic))
            {
                return Avalonia.Media.FontStyle.Italic;
            }
            return Avalonia.Media.FontStyle.Normal;
        }
        /// <summary>
        /// Each flag is tested on its own, so a combination gives several entries in the order
        /// Baseline, Overline, Strikethrough, Underline. No flags gives an empty collection, not
        /// null.
        /// </summary>
        public TextDecorationCollection ToSystem(Drawio.Shapes.TextDecorations decor)
        {
            TextDecorationCollection decorations = new TextDecorationCollection();
            if ((decor & Drawio.Shapes.TextDecorations.Baseline) == Drawio.Shapes.TextDecorations.Baseline)
            {
                decorations.Add(new TextDecoration() { Location = TextDecorationLocation.Baseline });
            }

            if ((decor & Drawio.Shapes.TextDecorations.OverLine) == Drawio.Shapes.TextDecorations.OverLine)
            {
                decorations.Add(new TextDecoration() { Location = TextDecorationLocation.Overline });
            }

            if ((decor & Drawio.Shapes.TextDecorations.Strikethrough) == Drawio.Shapes.TextDecorations.Strikethrough)
            {
                decorations.Add(new TextDecoration() { Location = TextDecorationLocation.Strikethrough });
            }

            if ((decor & Drawio.Shapes.TextDecorations.Underline) == Drawio.Shapes.TextDecorations.Underline)
            {
                decorations.Add(new TextDecoration() { Location = TextDecorationLocation.Underline });
            }

            return decorations;
        }

        /// <summary>
        /// Hit-tests (x, y), a cross of HitTestLimit around it and the four corners of that square,
        /// and returns the first matching model shape, or null. With no type filter, shapes whose Selectable is
        /// false are skipped. With a filter the runtime type must match exactly, so subclasses do
        /// not match. Example: (100, 50) probes (97, 47), (103, 47), (103, 53) and (97, 53).
        /// </summary>
        public Shape GetShapeFromPoint(double x, double y, Type testedShape = null)
        {

            Shape shape = null;
            // Example with x = 100.4: ox = Round(97.4) = 97 and wh = Round(103.4) = 103. Rounding
            // only matters for fractional input.
            double ox = System.Math.Round(x - HitTestLimit / 2);
            double oy = System.Math.Round(y - HitTestLimit / 2);
            double wh = System.Math.Round(x + HitTestLimit / 2);
            double ht = System.Math.Round(y + HitTestLimit / 2);

            List<Avalonia.Point> points = new List<Avalonia.Point>();
            // The point itself and a cross around it come first, nearest first, so a thin line
            // (a jack stub) is hit on it and under a label drawn just beside it.
            points.Add(new Avalonia.Point(x, y));
            // d runs from 1 to 3, adding 12 points. With the centre and the 4 corners that makes
            // 17 probes in all.
            for (int d = 1; d <= HitTestLimit / 2; d++)
            {
                points.Add(new Avalonia.Point(x, y - d));
                points.Add(new Avalonia.Point(x, y + d));
                points.Add(new Avalonia.Point(x - d, y));
                points.Add(new Avalonia.Point(x + d, y));
            }
            points.Add(new Avalonia.Point(ox, oy));
            points.Add(new Avalonia.Point(wh, oy));
            points.Add(new Avalonia.Point(wh, ht));
            points.Add(new Avalonia.Point(ox, ht));
            foreach (var item in points)
            {
                // Every element at the point counts, top first, so a shape that does not count
                // there (a jack's label over its stub) does not hide the one beneath it. Only
                // visuals whose DataContext is a model shape count.
                foreach (var element in canvas.GetInputElementsAt(item))
                {
                    if (element is InputElement input && input.DataContext is Shape s
                        && (testedShape == null ? s.Selectable : s.GetType() == testedShape))
                    {
                        shape = s;
                        break;
                    }
                }
                // Stops at the first probe that yields a match, so probe order decides which shape
                // wins when several are nearby.
                if (shape != null)
                    break;
            }

            return shape;
        }

        /// <summary>
        /// Values outside Left, Center and Right become Stretch.
        /// </summary>
        private static HorizontalAlignment ToHorizontalAligment(HorzAlignment horzAlignment)
        {
            switch (horzAlignment)
            {
                case HorzAlignment.Left: return HorizontalAlignment.Left;
                case HorzAlignment.Center: return HorizontalAlignment.Center;
                case HorzAlignment.Right: return HorizontalAlignment.Right;
                default: return HorizontalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Middle maps to Center. Anything else becomes Stretch.
        /// </summary>
        private static VerticalAlignment ToVerticalAligment(VertAlignment vertAlignment)
        {
            switch (vertAlignment)
            {
                case VertAlignment.Top: return VerticalAlignment.Top;
                case VertAlignment.Middle: return VerticalAlignment.Center;
                case VertAlignment.Bottom: return VerticalAlignment.Bottom;
                default: return VerticalAlignment.Stretch;
            }
        }

        /// <summary>
        /// dx and dy are a relative offset, packed into a Point for Visitor.
        /// </summary>
        public void Move(Shape shape, double dx, double dy)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            shape.Apply(visitor, ApplyMode.Move, new Avalonia.Point(dx, dy));
        }

        /// <summary>
        /// bound_stack holds new bounds for nested levels. As LineUpdate and BaseRotate read it,
        /// the last entry is the shape's own bound and earlier entries belong to its enclosing
        /// groups, innermost first going backwards.
        /// </summary>
        public void SizeFromGroup(Shape shape, List<Rect> bound_stack)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            shape.Apply(visitor, ApplyMode.SizeGroup, bound_stack);
        }
        public void Size(Shape shape, Rect bound)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            shape.Apply(visitor, ApplyMode.Size, bound);
        }

        /// <summary>
        /// Angle is in degrees; BaseRotate converts model angles to radians.
        /// </summary>
        public void Rotate(Shape shape, int angle)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            shape.Apply(visitor, ApplyMode.Rotate, angle);
        }

        public void Update(Shape shape)
        {
            if (shape == null)
            {
                throw new System.ArgumentNullException("shape");
            }
            shape.Apply(visitor, ApplyMode.Update);
        }

        /// <summary>
        /// Measuring with an infinite constraint means Wrap only breaks at explicit line breaks.
        /// The result is always placed at (0, 0).
        /// </summary>
        public Rect GetTextSize(string text, Font font)
        {
            measurer.Text = text;
            measurer.FontStyle = ToSystem(font.Style);
            measurer.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

            measurer.FontSize = font.Size;
            measurer.FontWeight = ToSystem(font.Weight);
            measurer.FontFamily = new FontFamily(font.Face);

            // Arrange is needed after Measure because Bounds, which supplies the width and height,
            // is only set by arranging.
            measurer.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
            measurer.Arrange(new Avalonia.Rect(measurer.DesiredSize));

            return new Rect(0, 0, measurer.Bounds.Width, measurer.Bounds.Height);
        }


        /// <summary>
        /// Sets the ellipse's top-left corner to (x, y) with no centring. Visuals other than an
        /// Ellipse are ignored.
        /// </summary>
        public void HubUpdate(HubShape hub, double x, double y)
        {
            if (ElementFromShape(hub) is Avalonia.Controls.Shapes.Ellipse w)
            {
                Avalonia.Controls.Canvas.SetLeft(w, x);
                Avalonia.Controls.Canvas.SetTop(w, y);
            }

        }


        public void InversionUpdate(InvShape inversion, double x, double y)
        {
            if (ElementFromShape(inversion) is Avalonia.Controls.Shapes.Ellipse w)
            {
                Avalonia.Controls.Canvas.SetLeft(w, x);
                Avalonia.Controls.Canvas.SetTop(w, y);
            }
        }


        /// <summary>
        /// When temp is true, the hubs go to their tempx and tempy values; otherwise they go to the
        /// stored X and Y. A null hubs list does nothing.
        /// </summary>
        public void HubsUpdate(JackShape src, bool temp = false)
        {
            if (src.hubs != null)
            {
                foreach (var hub in src.hubs)
                {
                    if (ElementFromShape(hub) is Avalonia.Controls.Shapes.Ellipse w)
                    {
                        if (temp)
                        {
                            Avalonia.Controls.Canvas.SetLeft(w, hub.tempx);
                            Avalonia.Controls.Canvas.SetTop(w, hub.tempy);
                        }
                        else
                        {
                            Avalonia.Controls.Canvas.SetLeft(w, hub.X);
                            Avalonia.Controls.Canvas.SetTop(w, hub.Y);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Points arrive in canvas coordinates and are stored relative to the line's own X and Y,
        /// plus 0.5. Example: point (10, 20) on a line at (5, 5) becomes (5.5, 15.5). Closed lines
        /// need a Polygon visual and open ones a Polyline; a mismatch does nothing. Rotation is
        /// rebuilt afterwards.
        /// </summary>
        public void LineUpdate(LineShape line, List<_Point> points)
        {
            if (line.closed)
            {
                if (ElementFromShape(line) is Avalonia.Controls.Shapes.Polygon widget)
                {
                    widget.Points = new List<Avalonia.Point>();
                    points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - line.X, p.y + 0.5 - line.Y)));
                    BaseRotate(widget, line);
                }
            }
            else
            {
                if (ElementFromShape(line) is Avalonia.Controls.Shapes.Polyline widget)
                {
                    widget.Points = new List<Avalonia.Point>();
                    points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - line.X, p.y + 0.5 - line.Y)));
                    BaseRotate(widget, line);
                }
            }
        }

        /// <summary>
        /// Also moves the visual's top-left to the last bound in the stack and makes the points
        /// relative to that bound instead of line.X and line.Y.
        /// </summary>
        public void LineUpdate(LineShape line, List<_Point> points, List<Rect> bound_stack)
        {
            if (line.closed)
            {
                if (ElementFromShape(line) is Avalonia.Controls.Shapes.Polygon widget)
                {
                    widget.Points = new List<Avalonia.Point>();
                    var bound = bound_stack[bound_stack.Count - 1];
                    Avalonia.Controls.Canvas.SetLeft(widget, bound.X);
                    Avalonia.Controls.Canvas.SetTop(widget, bound.Y);
                    points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - bound.X, p.y + 0.5 - bound.Y)));
                    BaseRotate(widget, line, bound_stack);
                }
            }
            else
            {
                if (ElementFromShape(line) is Avalonia.Controls.Shapes.Polyline widget)
                {
                    widget.Points = new List<Avalonia.Point>();
                    var bound = bound_stack[bound_stack.Count - 1];
                    Avalonia.Controls.Canvas.SetLeft(widget, bound.X);
                    Avalonia.Controls.Canvas.SetTop(widget, bound.Y);
                    points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - bound.X, p.y + 0.5 - bound.Y)));
                    BaseRotate(widget, line, bound_stack);
                }
            }
        }
        /// <summary>
        /// Reads the Canvas Left and Top attached values. These are NaN for an element whose
        /// position was never set.
        /// </summary>
        public _Point GetTopLeft(Shape shape)
        {
            var elem = ElementFromShape(shape);
            return new _Point(Avalonia.Controls.Canvas.GetLeft(elem), Avalonia.Controls.Canvas.GetTop(elem));
        }
        /// <summary>
        /// Changes only visibility; the element stays in the canvas. An unmapped shape is ignored.
        /// </summary>
        public void HideShape(Shape shape)
        {
            var elem = ElementFromShape(shape);
            if (elem != null)
            {
                elem.IsVisible = false;
            }
        }
        /// <summary>
        /// Maps the pin point from the element's local space through its full transform to the
        /// canvas, so rotation is included. Jump shapes, unmapped shapes and elements with no
        /// transform path to the canvas give (0, 0).
        /// </summary>
        public _Point GetActialCenterPosition(Shape shape)
        {
            var elem = ElementFromShape(shape);
            if (elem != null && !(shape is JumpSrcShape || shape is JumpDstShape))
            {
                if (elem.TransformToVisual(canvas) is Avalonia.Matrix transform)
                {
                    var p = new Avalonia.Point(shape.PinX, shape.PinY).Transform(transform);
                    return new _Point(p.X, p.Y);
                }
                return new _Point(0, 0);
            }
            return new _Point(0, 0);
        }
        /// <summary>
        /// The local rectangle (0, 0, Width, Height) is transformed and then boxed to its
        /// axis-aligned bounds. Example: a 100 x 50 shape turned 90 degrees gives a 50 x 100 box.
        /// Every fallback returns the model's own rectangle.
        /// </summary>
        public Rect GetActialBoundPosition(Shape shape)
        {
            var elem = ElementFromShape(shape);
            if (elem != null && !(shape is JumpSrcShape || shape is JumpDstShape))
            {
                if (elem.TransformToVisual(canvas) is Avalonia.Matrix transform)
                {
                    var b = new Avalonia.Rect(0, 0, shape.Width, shape.Height).TransformToAABB(transform);
                    return new Rect(b.X, b.Y, b.Width, b.Height);
                }
                return new Rect(shape.X, shape.Y, shape.Width, shape.Height);
            }
            return new Rect(shape.X, shape.Y, shape.Width, shape.Height);
        }

        public void ShowShape(Shape shape)
        {
            var elem = ElementFromShape(shape);
            if (elem != null)
            {
                elem.IsVisible = true;
            }
        }
        /// <summary>
        /// Adds the enclosing group's rotation about the group's pin, expressed in the shape's
        /// local frame, then recurses outward. Example: a group at (100, 100) with pin (50, 30) and
        /// a shape at (120, 110) give pivot (30, 20).
        /// </summary>
        private void ShapeCenterRotate(InputElement elem, GroupShape group, Shape shape, ref Avalonia.Matrix transformMatrix)
        {
            double dx = group.X - shape.X + group.PinX;
            double dy = group.Y - shape.Y + group.PinY;
            double angle = group.Angle * Math.PI / 180;
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(dx, dy));
            // Moves the pivot to the origin, rotates, and moves it back. Multiplying onto the
            // existing matrix applies this after the shape's own turn, so inner groups act before
            // outer ones.
            transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(angle)) * TM;
            if (group.Group != null)
            {
                ShapeCenterRotate(elem, group.Group, shape, ref transformMatrix);
            }
        }
        /// <summary>
        /// Same as above, but the shape's position comes from new_shape_bound, for use while the
        /// shape is being resized.
        /// </summary>
        private void ShapeCenterRotate(InputElement elem, GroupShape group, Shape shape, Rect new_shape_bound, ref Avalonia.Matrix transformMatrix)
        {
            double dx = group.X - new_shape_bound.X + group.PinX;
            double dy = group.Y - new_shape_bound.Y + group.PinY;
            double angle = group.Angle * Math.PI / 180;
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(dx, dy));
            transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(angle)) * TM;
            if (group.Group != null)
            {
                ShapeCenterRotate(elem, group.Group, shape, new_shape_bound, ref transformMatrix);
            }
        }

        /// <summary>
        /// The pivot is the centre of new_group_bound rather than the group's pin. The same
        /// new_group_bound is passed to every ancestor level.
        /// </summary>
        private void ShapeCenterRotate(InputElement elem, GroupShape group, Shape shape, Rect new_shape_bound, Rect new_group_bound, ref Avalonia.Matrix transformMatrix)
        {
            double dx = new_group_bound.X - new_shape_bound.X + new_group_bound.Width / 2;
            double dy = new_group_bound.Y - new_shape_bound.Y + new_group_bound.Height / 2;
            double angle = group.Angle * Math.PI / 180;
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(dx, dy));
            transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(angle)) * TM;
            if (group.Group != null)
            {
                ShapeCenterRotate(elem, group.Group, shape, new_shape_bound, new_group_bound, ref transformMatrix);
            }
        }
        /// <summary>
        /// Level 1 reads the second-to-last stack entry and each outer level reads one entry
        /// further back. Example: with a stack of 3 entries, the shape uses index 2, its group
        /// index 1 and the outer group index 0. The stack must be deeper than the group chain, or
        /// the index goes negative.
        /// </summary>
        private void ShapeCenterRotate(InputElement elem, GroupShape group, Shape shape, Rect new_shape_bound, List<Rect> bound_stack, int bound_level, ref Avalonia.Matrix transformMatrix)
        {
            double dx = bound_stack[bound_stack.Count - bound_level - 1].X - new_shape_bound.X + bound_stack[bound_stack.Count - bound_level - 1].Width / 2;
            double dy = bound_stack[bound_stack.Count - bound_level - 1].Y - new_shape_bound.Y + bound_stack[bound_stack.Count - bound_level - 1].Height / 2;
            double angle = group.Angle * Math.PI / 180;
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(dx, dy));
            transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(angle)) * TM;
            if (group.Group != null)
            {
                ShapeCenterRotate(elem, group.Group, shape, new_shape_bound, bound_stack, ++bound_level, ref transformMatrix);
            }
        }

        /// <summary>
        /// The origin is reset to (0, 0) because the matrix already contains the pivot. Avalonia's
        /// default centre origin would shift the rotation a second time.
        /// </summary>
        private void BaseRotate(InputElement elem, Shape shape)
        {
            elem.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(shape.PinX, shape.PinY));
            double angle = shape.Angle * Math.PI / 180;
            var transformMatrix = ((-TM * Avalonia.Matrix.CreateRotation(angle)) * TM);
            if (shape.Group != null)
            {
                ShapeCenterRotate(elem, shape.Group, shape, ref transformMatrix);
            }
            elem.RenderTransform = new MatrixTransform(transformMatrix);
        }


        /// <summary>
        /// Shifts the pin by half the size change so a centred pin stays centred. Example: width
        /// 100 to 140 moves PinX 50 to 70.
        /// </summary>
        private void BaseRotate(InputElement elem, Shape shape, Rect new_shape_bound)
        {
            elem.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
            double pinx = shape.PinX + (new_shape_bound.Width - shape.Width) / 2;
            double piny = shape.PinY + (new_shape_bound.Height - shape.Height) / 2;
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(pinx, piny));
            double angle = shape.Angle * Math.PI / 180;
            var transformMatrix = ((-TM * Avalonia.Matrix.CreateRotation(angle)) * TM);
            if (shape.Group != null)
            {
                ShapeCenterRotate(elem, shape.Group, shape, new_shape_bound, ref transformMatrix);
            }
            elem.RenderTransform = new MatrixTransform(transformMatrix);
        }
        /// <summary>
        /// Takes the new shape bound from the top of bound_stack and starts the group walk at level
        /// 1.
        /// </summary>
        private void BaseRotate(InputElement elem, Shape shape, List<Rect> bound_stack)
        {
            elem.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
            var new_shape_bound = bound_stack[bound_stack.Count - 1];
            double pinx = shape.PinX + (new_shape_bound.Width - shape.Width) / 2;
            double piny = shape.PinY + (new_shape_bound.Height - shape.Height) / 2;
            Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(pinx, piny));
            double angle = shape.Angle * Math.PI / 180;
            var transformMatrix = ((-TM * Avalonia.Matrix.CreateRotation(angle)) * TM);
            if (shape.Group != null)
            {
                ShapeCenterRotate(elem, shape.Group, shape, new_shape_bound, bound_stack, 1, ref transformMatrix);
            }
            elem.RenderTransform = new MatrixTransform(transformMatrix);
        }
    }
}
