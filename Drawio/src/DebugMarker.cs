/*
 * Draws selection anchors for one shape on a canvas. Select clears earlier anchors and passes the
 * shape to a private IShapeVisitor, whose per-type Visit methods compute anchor points and hand
 * them to AddAnchor. Each anchor becomes a small red Rectangle centred on its point, recorded in
 * addedElements so UnselectAll removes exactly what was added. Box-like shapes get four corner
 * anchors, lines get one per point, and connectors get one at the middle of each horizontal or
 * vertical segment. Arc, hub, image, inv, jack and button shapes get none.
 */
using Drawio.Shapes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Shape = Drawio.Shape;
using Avalonia.Controls.Shapes;
using System.Collections.Generic;
using System;
using System.Linq;
using Drawio.Widgets;

namespace Drawio
{
    public class DebugMarker
    {
        /// <summary>
        /// One extra pixel is added to width and height, so right and bottom anchors sit one pixel
        /// past the shape's size.
        /// </summary>
        private static readonly int Arranged = 1;
        private static readonly Brush AnchorFill = new SolidColorBrush(Colors.Red, 1.0d);
        private static readonly Color MarkerAnchorStrokeColor = Colors.Black;
        private readonly Canvas canvas;
        /// <summary>
        /// anchors holds anchor data, while addedElements holds the rectangles placed on the canvas
        /// for later removal.
        /// </summary>
        private readonly List<MarkerAnchor> anchors = new List<MarkerAnchor>();
        private readonly List<InputElement> addedElements = new List<InputElement>();
        private readonly Visitor visitor;

        public DebugMarker(Canvas canvas)
        {
            this.canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            visitor = new Visitor(this);
        }

        public void Select(Shape shape)
        {
            if (shape == null)
            {
                throw new ArgumentNullException(nameof(shape));
            }

            UnselectAll();
            SelectShape(shape);
        }

        public void UnselectAll()
        {
            // Clears the anchor data, then removes each added rectangle from the canvas. With
            // nothing selected, both lists are empty and nothing changes.
            anchors.Clear();
            foreach (var item in addedElements)
			{
                canvas.Children.Remove(item as Control);
			}
            addedElements.Clear();
        }

        private void SelectShape(Shape shape)
        {
            if (shape == null)
            {
                throw new ArgumentNullException(nameof(shape));
            }

            shape.Apply(visitor);
        }

        /// <summary>
        /// Ids 0, 2, 4 and 6 mark the corners clockwise from top-left, and casting to int drops
        /// fractions. For example, rect (10, 20, 31, 41) gives (10,20), (41,20), (41,61) and
        /// (10,61).
        /// </summary>
        private void MarkAnchors(Shape master, Rect rect)
        {
            AddAnchor(new MarkerAnchor(master, 0) { X = (int)(rect.X), Y = (int)(rect.Y) });
            AddAnchor(new MarkerAnchor(master, 2) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y) });
            AddAnchor(new MarkerAnchor(master, 4) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y + rect.Height) });
            AddAnchor(new MarkerAnchor(master, 6) { X = (int)(rect.X), Y = (int)(rect.Y + rect.Height) });
        }

        private void AddAnchor(MarkerAnchor anchor)
        {
            anchors.Add(anchor);

            // With the default Size of 8, margin is 4, so an anchor at (10,20) gets an 8x8
            // rectangle whose top-left is (6,16), centring it on the point.
            int margin = anchor.Size / 2;
            {
                var rect = new Rectangle()
                {
                    Fill = AnchorFill,
                    Stroke = new SolidColorBrush(MarkerAnchorStrokeColor, 1),
                    StrokeThickness = 1,
                    Width = anchor.Size,
                    Height = anchor.Size,
                    Cursor = new Cursor(StandardCursorType.Arrow),
                    DataContext = anchor
                };
                Canvas.SetLeft(rect, (anchor.X - margin));
                Canvas.SetTop(rect, (anchor.Y - margin));
                // GuiShape links the anchor to its rectangle, and the rectangle's DataContext
                // links back to the anchor.
                anchor.GuiShape = rect;
                addedElements.Add(rect);
                canvas.Children.Add(rect);
            }
        }

        /// <summary>
        /// Holds one anchor: the shape it belongs to, an Id naming its corner, point or segment, a
        /// whole-unit position and a square size that defaults to 8.
        /// </summary>
        private class MarkerAnchor
        {
            public Shape Master { get; set; }
            public int Id { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public object GuiShape { get; set; }
            public int Size { get; set; } = 8;

            public MarkerAnchor(Shape master, int id)
            {
                Master = master;
                Id = id;
            }
        }

        private class Visitor : IShapeVisitor
        {
            private readonly DebugMarker marker;

            public Visitor(DebugMarker marker)
            {
                this.marker = marker;
            }

            public void Visit(ArcShape shape, params object[] list)
            {
            }

            public void Visit(ConnShape shape, params object[] list)
            {
                List<_Point> points;
                // If a second visitor argument is passed, it must be a List<_Point> and replaces
                // the connector's own points. The first argument is not read.
                if (list.Count() > 1)
                {
                    points = (List<_Point>)list[1];
                }
                else
                {
                    points = shape.points;
                }
                // Draw middle anchor.
                for (int i = 1; i < points.Count; i++)
                {
                    // Each pass handles the segment from point i-1 to point i.
                    _Point midPoint = null;
                    _Point p1 = points[i - 1];
                    _Point p2 = points[i];
                    // If p1 and p2 were not equal.
                    if (!p1.Eq(p2))
                    {
                        // p1 is vertical to p2
                        if (p1.x == p2.x)
                        {
                            if (p1.y > p2.y)
                            {
                                midPoint = new _Point(p1.x, (p2.y + p1.y) / 2);
                            }
                            else
                            {
                                midPoint = new _Point(p1.x, (p1.y + p2.y) / 2);
                            }
                        }
                        // p1 is horizontal to p2
                        else if (p1.y == p2.y)
                        {
                            midPoint = new _Point((p1.x + p2.x) / 2, p1.y);
                        }

                        // Diagonal segments yield no midpoint and therefore no anchor.
                        if (midPoint == null) { continue; }

                        // The Id is the index of the segment's first point. For example, points
                        // (0,0), (0,10), (20,10) give anchors at (0,5) with Id 0 and at (10,10)
                        // with Id 1.
                        marker.AddAnchor(new MarkerAnchor(shape, i - 1) { X = (int)midPoint.x, Y = (int)midPoint.y });
                    }

                }
            }

            public void Visit(ElliShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(GridShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(GroupShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(HubShape shape, params object[] list)
            {
            }

            public void Visit(ImageShape shape, params object[] list)
            {
            }

            public void Visit(InvShape shape, params object[] list)
            {
                // Do nothing.
            }

            public void Visit(JackShape shape, params object[] list)
            {
            }

            public void Visit(LineShape shape, params object[] list)
            {
                // Draw start-end anchor.
                var points = shape.points;
                // Every point gets an anchor whose Id is its index, including any points between
                // the two ends.
                for (int i = 0; i < points.Count; i++)
                {
                    marker.AddAnchor(new MarkerAnchor(shape, i) { X = (int)points[i].x, Y = (int)points[i].y });
                }
            }

            public void Visit(RectShape shape, params object[] list)
            {
                VisitBase(shape, list);
            }

            public void Visit(TextShape shape, params object[] list)
            {
                // Uses MarkerBound instead of X, Y, Width and Height, then applies the same
                // one-pixel growth and the same corner Ids as MarkAnchors.
                var rect = shape.MarkerBound;

                // Arrange 1px right-direction.
                rect.Width += Arranged;
                // Arrange 1px down-direction.
                rect.Height += Arranged;

                marker.AddAnchor(new MarkerAnchor(shape, 0) { X = (int)(rect.X), Y = (int)(rect.Y) });
                marker.AddAnchor(new MarkerAnchor(shape, 2) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y) });
                marker.AddAnchor(new MarkerAnchor(shape, 4) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y + rect.Height) });
                marker.AddAnchor(new MarkerAnchor(shape, 6) { X = (int)(rect.X), Y = (int)(rect.Y + rect.Height) });
            }

            public void Visit(JumpDstShape shape, params object[] list)
            {
                // Uses Bound, with the same one-pixel growth and corner Ids as the other box
                // shapes.
                var rect = shape.Bound;
                // Arrange 1px right-direction.
                rect.Width += Arranged;
                // Arrange 1px down-direction.
                rect.Height += Arranged;

                marker.AddAnchor(new MarkerAnchor(shape, 0) { X = (int)rect.X, Y = (int)(rect.Y) });
                marker.AddAnchor(new MarkerAnchor(shape, 2) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y) });
                marker.AddAnchor(new MarkerAnchor(shape, 4) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y + rect.Height) });
                marker.AddAnchor(new MarkerAnchor(shape, 6) { X = (int)rect.X, Y = (int)(rect.Y + rect.Height) });
            }

            public void Visit(JumpSrcShape shape, params object[] list)
            {
                // Uses Bound in the same way as the jump destination shape.
                var rect = shape.Bound;
                // Arrange 1px right-direction.
                rect.Width += Arranged;
                // Arrange 1px down-direction.
                rect.Height += Arranged;

                marker.AddAnchor(new MarkerAnchor(shape, 0) { X = (int)rect.X, Y = (int)(rect.Y) });
                marker.AddAnchor(new MarkerAnchor(shape, 2) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y) });
                marker.AddAnchor(new MarkerAnchor(shape, 4) { X = (int)(rect.X + rect.Width), Y = (int)(rect.Y + rect.Height) });
                marker.AddAnchor(new MarkerAnchor(shape, 6) { X = (int)rect.X, Y = (int)(rect.Y + rect.Height) });
            }

            public void Visit(ButtonWidget shape, params object[] list)
            {
                // Do nothing.
            }

            #region | common functions |

            private void VisitBase(Shape shape, params object[] list)
            {
                // Builds the box from the shape's X, Y, Width and Height, each size plus one. For
                // example, X=10, Y=20, W=30, H=40 yields corners (10,20) and (41,61). The list
                // argument is ignored.
                var rect = new Rect(shape.X, shape.Y, shape.Width + Arranged, shape.Height + Arranged);
                marker.MarkAnchors(shape, rect);
            }

            #endregion
        }
    }
}
