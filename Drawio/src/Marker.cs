/*
 * Draws and hit-tests a selection overlay on an Avalonia canvas: a transparent frame over each
 * selected shape, plus small handle controls (anchors) for resizing, dragging segments and
 * rotating. Select and ReselectConnector first clear the overlay with UnselectAll. They then pass
 * each shape through the nested Visitor with ApplyMode.Select, and each Visit overload decides
 * which frame and which anchors that shape type gets, registering them through AddFrame and
 * AddAnchor. Move and Size later send drag updates through the same visitor, which repositions the
 * frame that FrameFromShape finds. HitAnchor and HitBody map pointer positions back to these
 * controls, so the caller learns whether a resize, a rotation or a body move should start. Every
 * control put on the canvas is recorded in addedElements, which is what lets UnselectAll remove
 * the whole overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Shapes;
using Drawio.Widgets;

namespace Drawio
{
    /// <summary>
    /// Holds the selection state for one canvas: the anchors and frames of the current selection,
    /// the anchor last hit, and the shape whose anchors get the highlighted fill.
    /// </summary>
    public class Marker
    {
        /// <summary>
        /// Padding of one unit added to frame widths and heights and to the size rectangle, so the
        /// frame of a 40 by 20 shape is drawn 41 by 21.
        /// </summary>
        private static readonly int Arranged = (1);
        /// <summary>
        /// Frames are filled with this transparent colour instead of being left without fill, so
        /// they stay invisible but still cover their whole area for the canvas hit tests that
        /// HitBody relies on.
        /// </summary>
        private static Color bodyFillColor = Colors.Transparent;
        /// <summary>
        /// One brush shared by every jack frame; the other frame kinds each create their own brush
        /// of the same colour.
        /// </summary>
        private static readonly SolidColorBrush frameFill = new SolidColorBrush(bodyFillColor, 1);
        /// <summary>
        /// Outline colour of jack frames, the only frames drawn with a visible stroke.
        /// </summary>
        private static Color jackFrameStrokeColor = Colors.Green;

        /// <summary>
        /// Canvas that receives every overlay control and that HitAnchor and HitBody query.
        /// </summary>
        private readonly Avalonia.Controls.Canvas canvas;
        /// <summary>
        /// Single visitor bound to this marker; shapes call back into it through Apply.
        /// </summary>
        private readonly Visitor visitor;

        /// <summary>
        /// Resize cursors referenced by the cursor table; each points along the drag direction of a
        /// handle position.
        /// </summary>
        private static readonly Cursor CursorSizeNW = new Cursor(StandardCursorType.TopLeftCorner);
        private static readonly Cursor CursorSizeSW = new Cursor(StandardCursorType.BottomLeftCorner);
        private static readonly Cursor CursorSizeNS = new Cursor(StandardCursorType.SizeNorthSouth); 
        private static readonly Cursor CursorSizeNE = new Cursor(StandardCursorType.TopRightCorner);
        private static readonly Cursor CursorSizeSE = new Cursor(StandardCursorType.BottomRightCorner);
        private static readonly Cursor CursorSizeWE = new Cursor(StandardCursorType.SizeWestEast);

        /// <summary>
        /// Anchor fills: green for an enabled handle, yellow for enabled handles of the shape held
        /// in first, red when the anchor is not enabled.
        /// </summary>
        private static readonly SolidColorBrush AnchorFill = new SolidColorBrush(Brushes.LawnGreen.Color, 1);
        private static readonly SolidColorBrush AnchorFillFirst = new SolidColorBrush(Brushes.Yellow.Color, 1);
        private static readonly SolidColorBrush AnchorDisabledFill = new SolidColorBrush(Brushes.Red.Color, 1);
        /// <summary>
        /// Outline of every anchor kind; rhomb anchors use the fixed yellow fill below instead of
        /// the enabled-state fills.
        /// </summary>
        private static readonly Color MarkerAnchorStrokeColor = Colors.Black;
        private static readonly Color MarkerAnchorRhombFillColor = Colors.Yellow;


        /// <summary>
        /// Anchors and frames of the current selection, in creation order; the hit tests and
        /// FrameFromShape search them, and UnselectAll empties them.
        /// </summary>
        private readonly List<MarkerAnchor> anchors = new List<MarkerAnchor>();
        private readonly List<MarkerFrame> frames = new List<MarkerFrame>();

        /// <summary>
        /// Side of the square that HitBody probes; integer halving makes the probe reach 3 units
        /// from the pointer on each axis.
        /// </summary>
        private readonly int HitTestLimit = 7;
        /// <summary>
        /// Size of an anchor control; MarkAnchors also compares shape sides against twice this
        /// value, 16.
        /// </summary>
        private readonly int anchorSize = 8;
        /// <summary>
        /// Anchor found by the last HitAnchor call, or null after a miss; CurrentId and
        /// ActiveCursor read it.
        /// </summary>
        private MarkerAnchor currentAnchor;
        /// <summary>
        /// Cursor shown over frames, signalling that the shape body can be dragged.
        /// </summary>
        private readonly Cursor crReadyMove;
        /// <summary>
        /// Shape whose anchors get the first-shape fill; it must be set before the anchors are
        /// created, because AddAnchor reads it only at creation.
        /// </summary>
        private Shape first;
        /// <summary>
        /// Every control this marker put on the canvas, frames and anchors alike, so UnselectAll
        /// can take them all off again.
        /// </summary>
        private readonly List<InputElement> addedElements = new List<InputElement>();

        /// <summary>
        /// Throws on a null canvas and stores the driver as given. It fills the cursor table so
        /// that row k holds the row-0 cursors shifted left by k, that is table[k, i] equals
        /// table[0, (i + k) % 8]. Because table is static, every new Marker writes the same values
        /// again.
        /// </summary>
        public Marker(Canvas canvas, Driver driver)
        {
            this.canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            Driver = driver;
            // Cursor taken from the shared resources once and reused for every frame this marker
            // creates.
            crReadyMove = Resource.CrReadyMove;
            // The visitor keeps a reference back to this marker so it can add anchors and frames
            // and read anchorSize and the driver.
            visitor = new Visitor(this);

            // Row 0 is for an unrotated shape: column i is the handle at GetPoint position i,
            // clockwise from the top-left corner, so corners get diagonal cursors and edge
            // midpoints straight ones.
            table[0, 0] = CursorSizeNW;
            table[0, 1] = CursorSizeNS;
            table[0, 2] = CursorSizeNE;
            table[0, 3] = CursorSizeWE;
            table[0, 4] = CursorSizeSE;
            table[0, 5] = CursorSizeNS;
            table[0, 6] = CursorSizeSW;
            table[0, 7] = CursorSizeWE;

            // Row 1 covers roughly 45 degrees of rotation: every handle takes the cursor of its
            // clockwise neighbour in row 0, so the top-left handle now shows the vertical cursor.
            table[1, 0] = CursorSizeNS;
            table[1, 1] = CursorSizeNE;
            table[1, 2] = CursorSizeWE;
            table[1, 3] = CursorSizeSE;
            table[1, 4] = CursorSizeNS;
            table[1, 5] = CursorSizeSW;
            table[1, 6] = CursorSizeWE;
            table[1, 7] = CursorSizeNW;

            table[2, 0] = CursorSizeNE;
            table[2, 1] = CursorSizeWE;
            table[2, 2] = CursorSizeSE;
            table[2, 3] = CursorSizeNS;
            table[2, 4] = CursorSizeSW;
            table[2, 5] = CursorSizeWE;
            table[2, 6] = CursorSizeNW;
            table[2, 7] = CursorSizeNS;

            table[3, 0] = CursorSizeWE;
            table[3, 1] = CursorSizeSE;
            table[3, 2] = CursorSizeNS;
            table[3, 3] = CursorSizeSW;
            table[3, 4] = CursorSizeWE;
            table[3, 5] = CursorSizeNW;
            table[3, 6] = CursorSizeNS;
            table[3, 7] = CursorSizeNE;

            table[4, 0] = CursorSizeSE;
            table[4, 1] = CursorSizeNS;
            table[4, 2] = CursorSizeSW;
            table[4, 3] = CursorSizeWE;
            table[4, 4] = CursorSizeNW;
            table[4, 5] = CursorSizeNS;
            table[4, 6] = CursorSizeNE;
            table[4, 7] = CursorSizeWE;

            table[5, 0] = CursorSizeNS;
            table[5, 1] = CursorSizeSW;
            table[5, 2] = CursorSizeWE;
            table[5, 3] = CursorSizeNW;
            table[5, 4] = CursorSizeNS;
            table[5, 5] = CursorSizeNE;
            table[5, 6] = CursorSizeWE;
            table[5, 7] = CursorSizeSE;

            table[6, 0] = CursorSizeSW;
            table[6, 1] = CursorSizeWE;
            table[6, 2] = CursorSizeNW;
            table[6, 3] = CursorSizeNS;
            table[6, 4] = CursorSizeNE;
            table[6, 5] = CursorSizeWE;
            table[6, 6] = CursorSizeSE;
            table[6, 7] = CursorSizeNS;

            table[7, 0] = CursorSizeWE;
            table[7, 1] = CursorSizeNW;
            table[7, 2] = CursorSizeNS;
            table[7, 3] = CursorSizeNE;
            table[7, 4] = CursorSizeWE;
            table[7, 5] = CursorSizeSE;
            table[7, 6] = CursorSizeNS;
            table[7, 7] = CursorSizeSW;
        }

        /// <summary>
        /// Read by the line overload to choose handles by the active drawing tool, and by Select to
        /// ask the editor whether alignment is allowed.
        /// </summary>
        public Driver Driver { get; }

        /// <summary>
        /// Id of the anchor last hit, or -1 when the last HitAnchor call missed.
        /// </summary>
        public int CurrentId => currentAnchor != null ? currentAnchor.Id : -1;

        /// <summary>
        /// Null when no anchor is current.
        /// </summary>
        public Cursor ActiveCursor => currentAnchor?.Cursor;

        /// <summary>
        /// Master of the anchor last hit; a miss in HitAnchor leaves it unchanged.
        /// </summary>
        public Shape CurrentShape { get; private set; } = null;

        /// <summary>
        /// Takes the topmost input element at the point and, if it is one of this marker's anchor
        /// controls, records that anchor and its master. An action of Size returns EditMode.Size
        /// and PinHead returns EditMode.Rotate. A disabled anchor or any other action still becomes
        /// current but returns EditMode.None. A point over anything else clears the current anchor.
        /// </summary>
        public EditMode HitAnchor(double x, double y)
        {
            var point = new Point(x, y);
            var inputElement = canvas.InputHitTest(point);
            if (inputElement != null)
            {
                // The hit test reports an interface; the cast gives the concrete element that
                // AddAnchor stored as the anchor's control.
                var element = inputElement as InputElement;
                foreach (var anchor in anchors)
                {
                    // Compares controls rather than coordinates, because the hit test only knows
                    // the visual that AddAnchor created.
                    if (Equals(element, anchor.GuiShape))
                    {
                        currentAnchor = anchor;
                        CurrentShape = currentAnchor.Master;
                        // The anchor stays current even when disabled, so CurrentId and
                        // CurrentShape reflect it although no edit mode starts.
                        if (anchor.IsEnabled)
                        {
                            if (currentAnchor.MType == MarkerAction.None)
                                return EditMode.None;
                            if (currentAnchor.MType == MarkerAction.Size)
                                return EditMode.Size;
                            if (currentAnchor.MType == MarkerAction.PinHead)
                                return EditMode.Rotate;
                        }

                        return EditMode.None;
                    }
                }
            }

            currentAnchor = null;
            return EditMode.None;
        }

        /// <summary>
        /// Probes the four corners of a small square around the point, not the point itself. The
        /// first corner that hits any input element decides the result: true only if that element
        /// is a selection frame. Example: at (10, 20) the half limit is 3, so the corners are (7,
        /// 17), (13, 17), (13, 23) and (7, 23). If (7, 17) lands on an anchor, the answer is false
        /// even when a frame lies under the other corners.
        /// </summary>
        public bool HitBody(double x, double y)
        {
            var res = false;
            // HitTestLimit / 2 is integer division, 7 / 2 = 3, so Math.Round only changes
            // fractional pointer coordinates.
            var l = Math.Round(x - HitTestLimit / 2);
            var t = Math.Round(y - HitTestLimit / 2);
            var r = Math.Round(x + HitTestLimit / 2);
            var b = Math.Round(y + HitTestLimit / 2);
            var pts = new List<Point>();
            pts.Add(new Point(l, t));
            pts.Add(new Point(r, t));
            pts.Add(new Point(r, b));
            pts.Add(new Point(l, b));
            foreach (var pt in pts)
            {
                var inputElement = canvas.InputHitTest(pt);
                var inp_elem = inputElement as InputElement;
                if (inp_elem != null)
                {
                    res = frames.Any(frame => Equals(inp_elem, frame.Gui));
                    // Stops at the first element found, whatever it is; corners over empty canvas
                    // are skipped.
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Hides the overlay without removing it, so ShowAnchors can bring back the same controls
        /// and the lists stay intact.
        /// </summary>
        public void HideAnchors()
        {
            foreach (var anchor in anchors)
            {
                if (anchor.GuiShape != null)
                {
                    anchor.GuiShape.IsVisible = false;
                }
            }

            foreach (var frame in frames)
            {
                if (frame.Gui != null)
                {
                    frame.Gui.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Makes every frame and anchor visible, including anchors that AddAnchor created hidden
        /// because their own IsVisible flag was false.
        /// </summary>
        public void ShowAnchors()
        {
            foreach (var anchor in anchors)
            {
                if (anchor.GuiShape != null)
                {
                    anchor.GuiShape.IsVisible = true;
                }
            }

            foreach (var frame in frames)
            {
                if (frame.Gui != null)
                {
                    frame.Gui.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Tells a Visit overload what to do. The mode travels as list[0]; list[1] carries a Point
        /// offset for Move, a Rect for Size and, for connectors only, an optional point list for
        /// Select.
        /// </summary>
        enum ApplyMode
        {
            None,
            Select,
            Move,
            Size
        };

        #region "Visitor"

        /// <summary>
        /// Builds and updates the overlay per shape type. Select creates frames and anchors, and
        /// Move repositions an existing frame; only VisitBase also handles Size. An overload that
        /// does not handle a mode does nothing for it.
        /// </summary>
        class Visitor : IShapeVisitor
        {
            private readonly Marker marker;
            public Visitor(Marker marker)
            {
                this.marker = marker;
            }

            /// <summary>
            /// For a connector, Select places one anchor at the middle of each axis-aligned segment
            /// and adds no frame. Anchor ids are segment indexes, so the anchor of the segment from
            /// points[2] to points[3] has id 2. Horizontal segments get the north-south cursor
            /// because they are dragged up or down; vertical ones get the west-east cursor.
            /// </summary>
            public void Visit(ConnShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Select)
                {
                    List<_Point> points;
                    
                    // Points passed by ReselectConnector take precedence over the stored route, so
                    // the handles can follow a point list other than shape.points.
                    if (list.Count() > 1)
                    {
                        points = (List<_Point>)list[1];
                    }
                    else
                    {
                        points = shape.points; 
                    }
                    
                    for (var i = 1; i < points.Count; i++)
                    {
                        var hor = false;
                        _Point point = null;
                        var p1 = points[i - 1];
                        var p2 = points[i];
                        // Zero-length segments and diagonal segments, where neither x nor y match,
                        // get no anchor.
                        if (!p1.Eq(p2))
                        {
                            if (p1.x == p2.x)
                            {
                                // Both branches give the same midpoint, so the order of the
                                // endpoints does not change the result.
                                if (p1.y > p2.y)
                                {
                                    point = new _Point(p1.x, (p2.y + p1.y) / 2.0);
                                }
                                else
                                {
                                    point = new _Point(p1.x, (p1.y + p2.y) / 2.0);
                                }
                            }
                            else if (p1.y == p2.y)
                            {
                                point = new _Point((p1.x + p2.x) / 2.0, p1.y);
                                hor = true;
                            }

                            if (point != null)
                            {
                                // Midpoints are rotated about the pin at X + PinX, Y + PinY, so
                                // the handles sit on the rotated route.
                                var pin = new _Point(shape.X + shape.PinX, shape.Y + shape.PinY);
                                var pinP = point;
                                if (shape.Angle != 0)
                                {
                                    pinP = Shape.RotatePoint(pinP, pin, shape.Angle);
                                }

                                var anchor = new MarkerAnchor(shape, i - 1, pinP.x, pinP.y,
                                    marker.anchorSize,
                                    new Cursor(hor ? StandardCursorType.SizeNorthSouth : StandardCursorType.SizeWestEast),
                                    MarkerStyle.Rect, MarkerAction.Size, true, true);
                                marker.AddAnchor(anchor);
                            }
                        }
                    }

                    return;
                }

                // Move places the frame at the offset itself instead of adding the shape position,
                // and returns when FrameFromShape finds no frame for the shape.
                if (mode == ApplyMode.Move)
                {
                    var point = (Point)list[1];
                    var element = marker.FrameFromShape(shape);
                    if (element == null)
                        return;
                    Canvas.SetLeft(element, point.X);
                    Canvas.SetTop(element, point.Y);
                }
            }

            /// <summary>
            /// Groups, rectangles, ellipses, grids, arcs and button widgets share the rectangular
            /// frame and eight handles built in VisitBase.
            /// </summary>
            public void Visit(GroupShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(RectShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(ElliShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            /// <summary>
            /// A jack's frame is twice the jack's width, reaches out on the side named by side, and
            /// is centred vertically on Y. Example: X = 100, Y = 50, Width = 10, Height = 20 with
            /// side Left gives left 90, top 40 and size 20 by 20; any other side gives left 100.
            /// Jacks get no anchors, so they can only be moved.
            /// </summary>
            public void Visit(JackShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Select)
                {
                    var frame = new Rectangle() { DataContext = shape, Cursor = marker.crReadyMove };
                    frame.Stroke = new SolidColorBrush(jackFrameStrokeColor, 1);
                    frame.StrokeThickness = 1.5;
                    frame.Fill = frameFill;
                    Canvas.SetLeft(frame, shape.side == JackSide.Left ? shape.X - shape.Width : shape.X);
                    Canvas.SetTop(frame, shape.Y - shape.Height / 2.0);
                    frame.Width = shape.Width * 2.0;
                    frame.Height = shape.Height;
                    var guiFrame = new MarkerFrame(shape) { Gui = frame };
                    marker.AddFrame(guiFrame);
                }
                else if (mode == ApplyMode.Move)
                {
                    var point = (Point)list[1];
                    var element = marker.FrameFromShape(shape);
                    if (element == null)
                        return;
                    // Same placement as in Select, shifted by the move offset.
                    Canvas.SetLeft(element, shape.side == JackSide.Left ? shape.X - shape.Width + point.X : shape.X + point.X);
                    Canvas.SetTop(element, shape.Y + point.Y - shape.Height / 2.0);
                }
            }
            /// <summary>
            /// Text gets a frame around MarkerBound, four corner anchors with the No cursor, and a
            /// rotation handle when the policy allows rotating it. Only Select is handled, so Move
            /// and Size leave a text frame where it was drawn.
            /// </summary>
            public void Visit(TextShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Select)
                {
                    var r = shape.MarkerBound;
                    r.Width += Arranged;
                    r.Height += Arranged;

                    var frame = new Rectangle() { DataContext = shape, Cursor = marker.crReadyMove };
                    frame.Fill = new SolidColorBrush(bodyFillColor, 1);
                    Canvas.SetLeft(frame, r.X);
                    Canvas.SetTop(frame, r.Y);
                    frame.Width = r.Width;
                    frame.Height = r.Height;
                    var guiFrame = new MarkerFrame(shape) { Gui = frame };
                    marker.AddFrame(guiFrame);

                    // Corner ids 0, 2, 4 and 6 are top-left, top-right, bottom-right and
                    // bottom-left, rotated about the pin by GetPoint.
                    var point = GetPoint(0, r, shape);
                    var anchor0 = new MarkerAnchor(shape, 0, point.x, point.y, marker.anchorSize,
                        new Cursor(StandardCursorType.No),
                        MarkerStyle.Rect, MarkerAction.Size, true, false);
                    marker.AddAnchor(anchor0);

                    point = GetPoint(2, r, shape);
                    var anchor2 = new MarkerAnchor(shape, 2, point.x, point.y, marker.anchorSize,
                        new Cursor(StandardCursorType.No),
                        MarkerStyle.Rect, MarkerAction.Size, true, false);
                    marker.AddAnchor(anchor2);

                    point = GetPoint(4, r, shape);
                    var anchor4 = new MarkerAnchor(shape, 4, point.x, point.y, marker.anchorSize,
                        new Cursor(StandardCursorType.No),
                        MarkerStyle.Rect, MarkerAction.Size, true, false);
                    marker.AddAnchor(anchor4);

                    point = GetPoint(6, r, shape);
                    var anchor6 = new MarkerAnchor(shape, 6, point.x, point.y, marker.anchorSize,
                        new Cursor(StandardCursorType.No),
                        MarkerStyle.Rect, MarkerAction.Size, true, false);
                    marker.AddAnchor(anchor6);

                    // Id 9 is the pin head: DefineCursor gives it the rotate cursor, and
                    // MarkerAction.PinHead makes HitAnchor report EditMode.Rotate.
                    if (Policy.Shape.RoateShapes(shape))
                    {
                        point = GetPoint(9, r, shape);
                        var pinHeadAnchor = new MarkerAnchor(shape, 9, point.x, point.y, marker.anchorSize, DefineCursor(shape.Angle, 9), MarkerStyle.Circle,
                            MarkerAction.PinHead, true, true);
                        marker.AddAnchor(pinHeadAnchor);
                    }
                }
            }

            /// <summary>
            /// Hubs get neither frame nor anchors, so selecting one adds nothing to the canvas.
            /// </summary>
            public void Visit(HubShape shape, params object[] list)
            {
                
            }

            /// <summary>
            /// A line's frame traces its points: a closed line becomes a filled Polygon, and an
            /// open line a Polyline with only a stroke. Which anchors it gets depends on the active
            /// drawing tool and then on the line's orientation.
            /// </summary>
            public void Visit(LineShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Select)
                {
                    MarkerFrame guiFrame;
                    if (shape.closed)
                    {
                        var frame = new Polygon() { DataContext = shape, Cursor = marker.crReadyMove };
                        frame.Points = new List<Point>();
                        frame.Stroke = new SolidColorBrush(bodyFillColor, 1);
                        frame.Fill = new SolidColorBrush(bodyFillColor, 1);
                        // Each point is shifted by half a unit on both axes, and the frame is
                        // built from the stored points without applying Angle.
                        shape.points.ForEach((p) => frame.Points.Add(new Point(p.x + 0.5, p.y + 0.5)));
                        guiFrame = new MarkerFrame(shape) { Gui = frame };
                    }
                    else
                    {
                        var frame = new Polyline() { DataContext = shape, Cursor = marker.crReadyMove };
                        frame.Points = new List<Point>();
                        frame.Stroke = new SolidColorBrush(bodyFillColor, 1);
                        shape.points.ForEach((p) => frame.Points.Add(new Point(p.x + 0.5, p.y + 0.5)));
                        guiFrame = new MarkerFrame(shape) { Gui = frame };
                    }

                    marker.AddFrame(guiFrame);

                    // With the line tool active, every vertex gets its own anchor with an id equal
                    // to its index, and the orientation-based handles below are skipped.
                    if (marker.Driver.DrawTool == DrawTool.Line)
                    {
                        var pin = new _Point(shape.X + shape.PinX, shape.Y + shape.PinY);
                        for (var j = 0; j < shape.points.Count; j++)
                        {
                            var P = shape.points[j];
                            if (shape.Angle != 0)
                            {
                                // Rotated about the pin so the anchor lies on the drawn vertex.
                                P = Shape.RotatePoint(P, pin, shape.Angle);
                            }

                            var anchor = new MarkerAnchor(shape, j, P.x, P.y, marker.anchorSize, new Cursor(StandardCursorType.Arrow),
                                MarkerStyle.Rect, MarkerAction.Size, true, true);
                            marker.AddAnchor(anchor);
                        }
                        
                        return;
                    }

                    
                    // Bounding rectangle padded by Arranged, used only for the handle positions
                    // below.
                    var rect = new Rect(shape.X, shape.Y, shape.Width + Arranged, shape.Height + Arranged);
                    // A horizontal line gets the two side midpoints, 3 and 7, plus the pin head; a
                    // vertical line gets the top and bottom midpoints, 1 and 5, plus the pin head.
                    // Any other line gets the full set from MarkAnchors.
                    if (shape.IsHorisontal())
                    {
                        var p3 = GetPoint(3, rect, shape);
                        var anchor3 = new MarkerAnchor(shape, 3, p3.x, p3.y, marker.anchorSize,
                            DefineCursor(shape.Angle, 3), MarkerStyle.Circle,
                            MarkerAction.Size, true, true);
                        marker.AddAnchor(anchor3);


                        p3 = GetPoint(7, rect, shape);
                        var anchor7 = new MarkerAnchor(shape, 7, p3.x, p3.y, marker.anchorSize,
                            DefineCursor(shape.Angle, 7), MarkerStyle.Circle,
                            MarkerAction.Size, true, true);
                        marker.AddAnchor(anchor7);

                        p3 = GetPoint(9, rect, shape);
                        var anchor9 = new MarkerAnchor(shape, 9, p3.x, p3.y, marker.anchorSize,
                            DefineCursor(shape.Angle, 9), MarkerStyle.Circle,
                            MarkerAction.PinHead, true, true);
                        marker.AddAnchor(anchor9);

                    }
                    else if (shape.IsVertical())
                    {
                        var p3 = GetPoint(1, rect, shape);
                        var anchor1 = new MarkerAnchor(shape, 1, p3.x, p3.y, marker.anchorSize,
                            DefineCursor(shape.Angle, 1), MarkerStyle.Circle,
                            MarkerAction.Size, true, true);
                        marker.AddAnchor(anchor1);


                        p3 = GetPoint(5, rect, shape);
                        var anchor5 = new MarkerAnchor(shape, 5, p3.x, p3.y, marker.anchorSize,
                            DefineCursor(shape.Angle, 5), MarkerStyle.Circle,
                            MarkerAction.Size, true, true);
                        marker.AddAnchor(anchor5);

                        p3 = GetPoint(9, rect, shape);
                        var anchor9 = new MarkerAnchor(shape, 9, p3.x, p3.y, marker.anchorSize,
                            DefineCursor(shape.Angle, 9), MarkerStyle.Circle,
                            MarkerAction.PinHead, true, true);
                        marker.AddAnchor(anchor9);
                    }
                    else
                    {
                        marker.MarkAnchors(shape, rect);
                    }
                }
                else if (mode == ApplyMode.Move)
                {
                    var point = (Point)list[1];
                    var element = marker.FrameFromShape(shape);
                    if (element == null)
                        return;
                    // The frame is drawn from the line's page points, so, as for a connector, it
                    // is placed at the offset itself.
                    Canvas.SetLeft(element, point.X);
                    Canvas.SetTop(element, point.Y);
                }
            }

            public void Visit(GridShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(ArcShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(ButtonWidget shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            /// <summary>
            /// Images get no frame or anchors.
            /// </summary>
            public void Visit(ImageShape shape, params object[] list)
            {
            }

            /// <summary>
            /// Jump targets get a frame over Bound plus one unit, and four corner anchors with
            /// MarkerAction.None, so HitAnchor never starts a resize from them. Their corners
            /// alternate fixed NW and NE cursors that are not adjusted for the angle.
            /// </summary>
            public void Visit(JumpDstShape shape, params object[] list)
            {
                    var mode = (ApplyMode)list[0];
                    if (mode == ApplyMode.Select)
                    {
                        var r = shape.Bound;
                        r.Width += Arranged;
                        r.Height += Arranged;

                        var frame = new Rectangle() { DataContext = shape, Cursor = marker.crReadyMove };
                        frame.Fill = new SolidColorBrush(bodyFillColor, 1);
                        Canvas.SetLeft(frame, r.X);
                        Canvas.SetTop(frame, r.Y);
                        frame.Width = r.Width;
                        frame.Height = r.Height;
                        var guiFrame = new MarkerFrame(shape) { Gui = frame };
                        marker.AddFrame(guiFrame);

                        var point = GetPoint(0, r, shape);
                        var anchor0 = new MarkerAnchor(shape, 0, point.x, point.y, marker.anchorSize, CursorSizeNW,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor0);

                        point = GetPoint(2, r, shape);
                        var anchor2 = new MarkerAnchor(shape, 2, point.x, point.y, marker.anchorSize, CursorSizeNE,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor2);

                        point = GetPoint(4, r,shape);
                        var anchor4 = new MarkerAnchor(shape, 4, point.x, point.y, marker.anchorSize, CursorSizeNW,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor4);

                        point = GetPoint(6, r, shape);
                        var anchor6 = new MarkerAnchor(shape, 6, point.x, point.y, marker.anchorSize, CursorSizeNE,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor6);

                    }
                    else if (mode == ApplyMode.Move)
                    {
                        var point = (Point) list[1];
                        var element = marker.FrameFromShape(shape);
                        if (element == null)
                            return;
                        // Move adds the offset to the shape position, as VisitBase does.
                        Canvas.SetLeft(element, shape.X + point.X);
                        Canvas.SetTop(element, shape.Y + point.Y);
                    }
                }

            /// <summary>
            /// Same frame and corner anchors as for jump targets, built from this shape's Bound.
            /// </summary>
            public void Visit(JumpSrcShape shape, params object[] list)
            {
                    var mode = (ApplyMode)list[0];
                    if (mode == ApplyMode.Select)
                    {
                        var r = shape.Bound;
                        r.Width += Arranged;
                        r.Height += Arranged;

                        var frame = new Rectangle() { DataContext = shape, Cursor = marker.crReadyMove };
                        frame.Fill = new SolidColorBrush(bodyFillColor, 1);
                        Canvas.SetLeft(frame, r.X);
                        Canvas.SetTop(frame, r.Y);
                        frame.Width = r.Width;
                        frame.Height = r.Height;
                        var guiFrame = new MarkerFrame(shape) { Gui = frame };
                        marker.AddFrame(guiFrame);

                        var point = GetPoint(0, r, shape);
                        var anchor0 = new MarkerAnchor(shape, 0, point.x, point.y, marker.anchorSize, CursorSizeNW,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor0);

                        point = GetPoint(2, r, shape);
                        var anchor2 = new MarkerAnchor(shape, 2, point.x, point.y, marker.anchorSize, CursorSizeNE,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor2);

                        point = GetPoint(4, r, shape);
                        var anchor4 = new MarkerAnchor(shape, 4, point.x, point.y, marker.anchorSize, CursorSizeNW,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor4);

                        point = GetPoint(6, r, shape);
                        var anchor6 = new MarkerAnchor(shape, 6, point.x, point.y, marker.anchorSize, CursorSizeNE,
                            MarkerStyle.Rect, MarkerAction.None, true, false);
                        marker.AddAnchor(anchor6);

                    }
                    else if (mode == ApplyMode.Move)
                    {
                        var point = (Point) list[1];
                        var element = marker.FrameFromShape(shape);
                        if (element == null)
                            return;
                        Canvas.SetLeft(element, shape.X + point.X);
                        Canvas.SetTop(element, shape.Y + point.Y);
                    }
                }

            /// <summary>
            /// This shape type gets no frame or anchors.
            /// </summary>
            public void Visit(InvShape shape, params object[] list)
            {
            }

            /// <summary>
            /// Shared handling for rectangular shapes. Select builds a transparent frame over X, Y,
            /// Width + 1, Height + 1 and the handles from MarkAnchors. Move puts the frame at the
            /// shape position plus the offset. Size copies the given rectangle, padding its width
            /// and height by Arranged but not its position.
            /// </summary>
            private void VisitBase(Shape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Select)
                {
                    var rect = new Rect(shape.X, shape.Y, shape.Width + Arranged, shape.Height + Arranged);
                    var frame = new Rectangle() { DataContext = shape, Cursor = marker.crReadyMove };
                    frame.Fill = new SolidColorBrush(bodyFillColor, 1);
                    Canvas.SetLeft(frame, rect.X);
                    Canvas.SetTop(frame, rect.Y);
                    frame.Width = rect.Width;
                    frame.Height = rect.Height;
                    var guiFrame = new MarkerFrame(shape) { Gui = frame };
                    marker.AddFrame(guiFrame);
                    marker.MarkAnchors(shape, rect);
                }
                else if (mode == ApplyMode.Move)
                {
                    var point = (Point)list[1];
                    var element = marker.FrameFromShape(shape);
                    if (element == null)
                        return;
                    Canvas.SetLeft(element, shape.X + point.X);
                    Canvas.SetTop(element, shape.Y + point.Y);
                }
                else if (mode == ApplyMode.Size)
                {
                    // Example: Size with rect (10, 20, 40, 30) puts the frame at (10, 20) with
                    // size 41 by 31.
                    var rect = (Rect)list[1];
                    var element = marker.FrameFromShape(shape);
                    if (element != null)
                    {
                        element.Width = rect.Width + Arranged;
                        element.Height = rect.Height + Arranged;
                        Canvas.SetLeft(element, rect.X);
                        Canvas.SetTop(element, rect.Y);
                    }
                }
            }

            /// <summary>
            /// Maps a handle id to a point. Ids 0 to 7 run clockwise round rect from the top-left
            /// corner, corners on even ids and edge midpoints on odd ones; 8 is the pin and 9 the
            /// pin head, both taken from the shape and not from rect. When Angle is non-zero the
            /// point is rotated about the pin. Example: rect (0, 0, 40, 20) with id 3 gives (40,
            /// 10). Any other id throws ArgumentException.
            /// </summary>
            public static _Point GetPoint(int index, Rect rect, Shape shape)
            {
                _Point p;
                switch (index)
                {
                    case 0:
                        p = new _Point(rect.X, rect.Y);
                        break;
                    case 1:
                        p = new _Point(rect.X + rect.Width / 2.0, rect.Y);
                        break;
                    case 2:
                        p = new _Point(rect.X + rect.Width, rect.Y);
                        break;
                    case 3:
                        p = new _Point(rect.X + rect.Width, rect.Y + rect.Height / 2.0);
                        break;
                    case 4:
                        p = new _Point(rect.X + rect.Width, rect.Y + rect.Height);
                        break;
                    case 5:
                        p = new _Point(rect.X + rect.Width / 2.0, rect.Y + rect.Height);
                        break;
                    case 6:
                        p = new _Point(rect.X, rect.Y + rect.Height);
                        break;
                    case 7:
                        p = new _Point(rect.X, rect.Y + rect.Height / 2.0);
                        break;
                    case 8:
                        p = new _Point(shape.X + shape.PinX, shape.Y + shape.PinY);
                        break;
                    case 9:
                        p = new _Point(shape.X + shape.PinHeadX, shape.Y + shape.PinHeadY);
                        break;
                    default:
                        throw new ArgumentException(nameof(index));
                }

                if (shape.Angle != 0)
                {
                    var pin = new _Point(shape.X + shape.PinX, shape.Y + shape.PinY);
                    p = Shape.RotatePoint(p, pin, shape.Angle);
                }

                return p;
            }

        }

        #endregion "Visitor"

        /// <summary>
        /// Replaces the whole selection and throws on a null sequence before touching the canvas.
        /// UnselectAll runs first because it resets first, and first must be known before
        /// SelectShape so AddAnchor can paint that shape's anchors yellow. When the editor allows
        /// alignment, first is the earliest shape in the sequence that is neither a connector nor a
        /// jack; otherwise no shape is highlighted.
        /// </summary>
        public void Select(IEnumerable<Shape> shapes, Shape first = null)
        {
            if (shapes == null)
                throw new ArgumentNullException(nameof(shapes));
            UnselectAll();
            if (Driver.editor.CanSelectedAligments())
            {
                this.first = shapes.Where(s => !(s is ConnShape) && !(s is JackShape)).FirstOrDefault();
            }
            else
            {
                this.first = null;
            }

            foreach (var shape in shapes)
            {
                SelectShape(shape);
            }
        }

        /// <summary>
        /// Single-shape selection never highlights a first shape, so its anchors use the normal
        /// fills.
        /// </summary>
        public void Select(Shape shape)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            first = null;
            UnselectAll();
            SelectShape(shape);
        }

        /// <summary>
        /// Drops all anchors and frames and removes every control this marker added, leaving other
        /// canvas children in place. The current anchor and CurrentShape are not reset here.
        /// </summary>
        public void UnselectAll()
        {
            first = null;
            frames.Clear();
            anchors.Clear();
            foreach (var element in addedElements)
            {
                canvas.Children.Remove(element as Control);
            }

            addedElements.Clear();
        }

        /// <summary>
        /// dx and dy are passed on as an offset that each visitor adds to the shape position.
        /// Connectors and lines, whose frames are drawn from page points, place the frame at it.
        /// </summary>
        public void Move(Shape shape, double dx, double dy)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            shape.Apply(visitor, ApplyMode.Move, new Avalonia.Point(dx, dy));
        }
        /// <summary>
        /// Resizes the frame to rect through the visitor. Only shapes handled by VisitBase react,
        /// and anchors keep their positions.
        /// </summary>
        public void Size(Shape shape, Rect rect)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            shape.Apply(visitor, ApplyMode.Size, rect);
        }

        /// <summary>
        /// Registers a frame for FrameFromShape and, when it has a control, puts that control on
        /// the canvas and records it so UnselectAll can remove it.
        /// </summary>
        private void AddFrame(MarkerFrame frame)
        {
            frames.Add(frame);
            if (frame.Gui != null)
            {
                addedElements.Add(frame.Gui);
                canvas.Children.Add(frame.Gui as Avalonia.Controls.Control);
            }
        }

        /// <summary>
        /// Dispatches through the shape's Apply to the Visit overload for its type, with no extra
        /// arguments.
        /// </summary>
        private void SelectShape(Shape shape)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            shape.Apply(visitor, ApplyMode.Select);
        }

        /// <summary>
        /// Rebuilds the overlay for one connector from the given points. Because it calls the
        /// visitor directly after UnselectAll, only that connector's segment anchors exist
        /// afterwards.
        /// </summary>
        public void ReselectConnector(ConnShape conn, List<_Point> pts)
        {
            if (conn == null)
                throw new ArgumentNullException(nameof(conn));
            UnselectAll();
            // pts travels as list[1], which the connector overload uses instead of the stored
            // points.
            visitor.Visit(conn, ApplyMode.Select, pts);
        }

        /// <summary>
        /// Adds the full handle set: corners 0, 2, 4 and 6 as squares and edge midpoints 1, 3, 5
        /// and 7 as circles, each with a cursor from DefineCursor for the shape's angle, plus
        /// rotation handle 9 when the policy allows it. For a midpoint, the first trailing flag is
        /// true only when its side is longer than 16; a rect 12 wide and 40 high passes false for 1
        /// and 5 and true for 3 and 7.
        /// </summary>
        private void MarkAnchors(Shape master, Rect rect)
        {
            _Point point = Visitor.GetPoint(0, rect, master);
            var anchor0 = new MarkerAnchor(master, 0, point.x, point.y, anchorSize, DefineCursor(master.Angle, 0), MarkerStyle.Rect,
                MarkerAction.Size, true, true);
            
            AddAnchor(anchor0);

            point = Visitor.GetPoint(1, rect, master);
            var anchor1 = new MarkerAnchor(master, 1, point.x, point.y, anchorSize, DefineCursor(master.Angle, 1),
                MarkerStyle.Circle, MarkerAction.Size, rect.Width > anchorSize * 2, true);
            AddAnchor(anchor1);

            point = Visitor.GetPoint(2, rect, master);
            var anchor2 = new MarkerAnchor(master, 2, point.x, point.y, anchorSize, DefineCursor(master.Angle, 2),
                MarkerStyle.Rect, MarkerAction.Size, true, true);
           
            AddAnchor(anchor2);

            point =  Visitor.GetPoint(3,  rect, master);
            var anchor3 = new MarkerAnchor(master, 3, point.x, point.y, anchorSize,
                DefineCursor(master.Angle, 3),
                MarkerStyle.Circle, MarkerAction.Size, rect.Height > anchorSize * 2, true);
            AddAnchor(anchor3);

            point = Visitor.GetPoint(4, rect, master);
            var anchor4 = new MarkerAnchor(master, 4, point.x, point.y, anchorSize, DefineCursor(master.Angle, 4),
                MarkerStyle.Rect, MarkerAction.Size, true, true);
            AddAnchor(anchor4);

            point = Visitor.GetPoint(5, rect, master);
            var anchor5 = new MarkerAnchor(master, 5, point.x, point.y, anchorSize, DefineCursor(master.Angle, 5),
                MarkerStyle.Circle, MarkerAction.Size, rect.Width > anchorSize * 2, true);
            AddAnchor(anchor5);

            point = Visitor.GetPoint(6, rect, master);
            var anchor6 = new MarkerAnchor(master, 6, point.x, point.y, anchorSize, DefineCursor(master.Angle, 6),
                MarkerStyle.Rect, MarkerAction.Size, true, true);
            
            AddAnchor(anchor6);

            point = Visitor.GetPoint(7, rect, master);
            var anchor7 = new MarkerAnchor(master, 7, point.x, point.y, anchorSize, DefineCursor(master.Angle, 7), MarkerStyle.Circle, MarkerAction.Size, rect.Height > anchorSize * 2, true);
            AddAnchor(anchor7);

            if (Policy.Shape.RoateShapes(master))
            {
                point = Visitor.GetPoint(9, rect, master);

                var anchor9 = new MarkerAnchor(master, 9, point.x, point.y, 
                    anchorSize, DefineCursor(master.Angle, 9), MarkerStyle.Circle, MarkerAction.PinHead, true, true);
                
                AddAnchor(anchor9);
            }
        }
     

        /// <summary>
        /// Splits the circle into eight 45-degree sectors centred on multiples of 45, with sector 0
        /// around 0 and 360. Example: 50 degrees lies between 22.5 and 67.5, so it is sector 1. Any
        /// value that matches no earlier range returns 7.
        /// </summary>
        private static int GetSector(double angle)
        {
            if ((angle >= 0.0 && angle < 22.5) || (angle > 337.5 && angle <= 360.0))
            {
                return 0; 
               
            }
            else if (angle > 22.5 && angle < 67.5)
            {
                return 1;
            }
            else if (angle > 67.5 && angle < 112.5)
            {
                return 2;
            }
            else if (angle > 112.5 && angle < 157.5)
            {
                return 3;
            }
            else if (angle > 157.5 && angle < 202.5)
            {
                return 4;
            }
            else if (angle > 202.5 && angle < 247.5)
            {
                return 5;
            }
            else if (angle > 247.5 && angle < 292.5)
            {
                return 6;
            }
            else 
            {
                return 7;
            }
        }

        /// <summary>
        /// Rows are rotation sectors and columns are handle ids 0 to 7; the constructor fills the
        /// table.
        /// </summary>
        private static readonly Cursor[,] table = new Cursor[8, 8];

        /// <summary>
        /// Id 9 always gets the rotate cursor from Resource, or the hand cursor when that is null.
        /// Other ids look up the table by sector and id, reducing angles above 360 first: 410
        /// becomes 50, which is sector 1, so handle 0 shows the vertical cursor.
        /// </summary>
        private static Cursor DefineCursor(double angle, int id)
        {
            if (id == 9)
            {
                return Resource.CrRotate ?? new Cursor(StandardCursorType.Hand);
            }
            else
            {
                if (angle > 360.0)
                {
                    angle = angle % 360.0;
                }

                var cursor = table[GetSector(angle), id];
                return cursor;
            }
        }


        /// <summary>
        /// Records the anchor and creates its control: a square or circle centred on the anchor
        /// point, or a rhomb with a fixed yellow fill. Each control carries the anchor as
        /// DataContext along with the anchor's cursor and visibility, and is recorded in
        /// addedElements. Styles other than these three are kept in the list but get no control.
        /// </summary>
        private void AddAnchor(MarkerAnchor anchor)
        {
            anchors.Add(anchor);
            // Offset that centres the control: an 8-unit anchor at (100, 50) is placed with its
            // top-left corner at (96, 46).
            var half = anchor.Size / 2;
            switch (anchor.MStyle)
            {
                
                case MarkerStyle.Rect:
                    var rect = new Rectangle
                    {
                        Fill = anchor.IsEnabled
                            ? anchor.Master == first ? AnchorFillFirst : AnchorFill
                            : AnchorDisabledFill,
                        Stroke = new SolidColorBrush(MarkerAnchorStrokeColor, 1),
                        StrokeThickness = 1,
                        Width = anchor.Size,
                        Height = anchor.Size,
                        Cursor = anchor.Cursor,
                        DataContext = anchor,
                        IsVisible = anchor.IsVisible
                    };
                    Canvas.SetLeft(rect, anchor.X - half);
                    Canvas.SetTop(rect, anchor.Y - half);
                    // Rotates the handle about its own centre by the master's angle, so the
                    // handles line up with the rotated shape.
                    if (anchor.Master.Angle != 0.0)
                    {
                        rect.RenderTransformOrigin = new Avalonia.RelativePoint(new Point(half, half), RelativeUnit.Absolute);
                        rect.RenderTransform = new Avalonia.Media.RotateTransform(anchor.Master.Angle);
                    }
                    anchor.GuiShape = rect;
                    addedElements.Add(rect);
                    canvas.Children.Add(rect);
                    break;
                case MarkerStyle.Circle:
                    var circle = new Ellipse
                    {
                        Fill = anchor.IsEnabled
                            ? anchor.Master == first ? AnchorFillFirst : AnchorFill
                            : AnchorDisabledFill,
                        Stroke = new SolidColorBrush(MarkerAnchorStrokeColor, 1),
                        StrokeThickness = 1,
                        Width = anchor.Size + 1,
                        Height = anchor.Size + 1,
                        Cursor = anchor.Cursor,
                        DataContext = anchor,
                        IsVisible = anchor.IsVisible
                    };
                    Canvas.SetLeft(circle, anchor.X - half);
                    Canvas.SetTop(circle, anchor.Y - half);
                    if (anchor.Master.Angle != 0.0)
                    {
                        circle.RenderTransformOrigin = new Avalonia.RelativePoint(new Point(half, half), RelativeUnit.Absolute);
                        circle.RenderTransform = new Avalonia.Media.RotateTransform(anchor.Master.Angle);
                    }
                    anchor.GuiShape = circle;
                    addedElements.Add(circle);
                    canvas.Children.Add(circle);

                    break;
                case MarkerStyle.Rhomb:
                    var rhomb = new Polygon
                    {
                        Fill = new SolidColorBrush(MarkerAnchorRhombFillColor, 1),
                        Stroke = new SolidColorBrush(MarkerAnchorStrokeColor, 1),
                        StrokeThickness = 1,
                        Cursor = anchor.Cursor,
                        DataContext = anchor,
                        IsVisible = anchor.IsVisible
                    };
                    // Points are in the control's local space and form a diamond touching the
                    // middle of each side of a Size by Size box; unlike the other styles, it is
                    // not rotated with the master.
                    rhomb.Points.Add(new Point(half, 0));
                    rhomb.Points.Add(new Point(anchor.Size, half));
                    rhomb.Points.Add(new Point(half, anchor.Size));
                    rhomb.Points.Add(new Point(0, half));
                    Canvas.SetLeft(rhomb, anchor.X - half);
                    Canvas.SetTop(rhomb, anchor.Y - half);
                    anchor.GuiShape = rhomb;
                    addedElements.Add(rhomb);
                    canvas.Children.Add(rhomb);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the control of the first frame whose master is the given shape, or null when
        /// there is none; anchors are not searched.
        /// </summary>
        private InputElement FrameFromShape(Shape shape)
        {
            return frames.Where(frame => frame.Master == shape).Select(frame => frame.Gui).FirstOrDefault();
        }
    }
}
