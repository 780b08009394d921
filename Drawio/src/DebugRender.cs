/*
 * Recolours diagram shapes on an Avalonia canvas for a debug view and later puts their own brushes
 * back. Update and Restore pass a private IShapeVisitor and an ApplyMode to the shape's Apply.
 * Each Visit overload casts the shape's visual to the control kind it expects and restyles that
 * control. The first Update saves the control's own brush into the shape's DebugInfo, and Restore
 * writes that saved brush back. Connectors also get small bordered text labels showing
 * DebugInfo.Value near their source and destination jacks; these are added to the canvas on Update
 * and removed on Restore. GetShapeFromPoint is separate and hit-tests the canvas to find a
 * selectable shape near a point.
 */
namespace Drawio
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Input;
    using Avalonia.Media;
    using Drawio.Shapes;
    using Drawio.Widgets;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One instance is bound to one canvas. The styling fields below are static, so every instance
    /// shares them, and each Update reads them again.
    /// </summary>
    public class DebugRender
    {
        /// <summary>
        /// When true, a shape that is neither active nor given a DebugProps keeps whatever stroke
        /// or fill its control has at that moment instead of getting the inactive brush.
        /// </summary>
        public static bool UseOriginal = false;
        /// <summary>
        /// Every style choice in the visitor uses one rule: a DebugProps in DebugInfo.Custom wins;
        /// otherwise DebugInfo.IsActive picks the Active or the Inactive value. UseOriginal only
        /// takes part for strokes, fills and text foregrounds.
        /// </summary>
        public static Brush ActiveStroke = new SolidColorBrush(Colors.Red);
        public static Brush InactiveStroke = new SolidColorBrush(Colors.Blue);
        public static Brush ActiveFill = new SolidColorBrush(Colors.Red);
        public static Brush InactiveFill = new SolidColorBrush(Colors.Blue);

        /// <summary>
        /// The Tv fields style the connector value labels, which are a TextBlock inside a Border
        /// built by MakeTvElement and restyled by UpdateTv.
        /// </summary>
        public static Brush TvForegroundActive = new SolidColorBrush(Colors.White);
        public static Brush TvForegroundInactive = new SolidColorBrush(Colors.Black);

        public static FontWeight TvFontWeightActive = FontWeight.Bold;
        public static FontWeight TvFontWeightInactive = FontWeight.Bold;

        public static double TvFontSizeActive = 10;
        public static double TvFontSizeInactive = 10;

        /// <summary>
        /// Thickness order is left, top, right, bottom, so label text gets 2 units of padding on
        /// three sides and none below.
        /// </summary>
        public static Thickness TvPaddingActive = new Thickness(2, 2, 2, 0);
        public static Thickness TvPaddingInactive = new Thickness(2, 2, 2, 0);

        public static Brush TvBackgroundActive = new SolidColorBrush(Colors.Red);
        public static Brush TvBackgroundInactive = new SolidColorBrush(Colors.Gainsboro);

        /// <summary>
        /// With zero thickness the border brushes below draw nothing unless a DebugProps supplies
        /// its own thickness.
        /// </summary>
        public static Thickness TvBorderThicknessActive = new Thickness(0);
        public static Thickness TvBorderThicknessInactive = new Thickness(0);

        public static Brush TvBorderBrushActive = new SolidColorBrush(Colors.Transparent);
        public static Brush TvBorderBrushInactive = new SolidColorBrush(Colors.Gray);

        /// <summary>
        /// The canvas hosts the connector labels and is also what GetShapeFromPoint hit-tests.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// A single visitor is reused for every call. It keeps no per-shape state; all of that
        /// lives in each shape's DebugInfo.
        /// </summary>
        private readonly Visitor visitor;
        /// <summary>
        /// Side of the hit-test square in canvas units. It is an int, so HitTestLimit / 2 is
        /// integer division giving 3, and each corner sits 3 units from the point before rounding.
        /// </summary>
        private readonly int HitTestLimit = 7;

        /// <summary>
        /// A null canvas fails here rather than at the first label or hit test.
        /// </summary>
        public DebugRender(Canvas canvas)
        {
            _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            visitor = new Visitor(this);
        }

        /// <summary>
        /// Handed to every Visit as list[0]. Prepare has a case in each recolouring overload but
        /// changes nothing. None has no case in any switch, so it also changes nothing.
        /// </summary>
        private enum ApplyMode
        {
            None,
            Prepare,
            Update,
            Restore
        }

        /// <summary>
        /// Applies the debug brushes. Most overloads save the original only while none is saved
        /// yet, so calling this repeatedly keeps the first captured brush for Restore.
        /// </summary>
        public void Update(Shape shape)
        {
            shape.Apply(visitor, ApplyMode.Update);
        }

        /// <summary>
        /// Writes the saved brushes back, and for connectors also removes their labels from the
        /// canvas.
        /// </summary>
        public void Restore(Shape shape)
        {
            shape.Apply(visitor, ApplyMode.Restore);
        }

        /// <summary>
        /// Returns the visual as an InputElement, or null when the shape has no visual. A visual of
        /// any other type throws a plain Exception. Each Visit then narrows the result with a type
        /// pattern and returns early on a mismatch, which also covers the null case.
        /// </summary>
        public InputElement ElementFromShape(Shape shape)
        {
            if (shape.Visual is null)
            {
                return null;
            }

            if (shape.Visual is InputElement element)
            {
                return element;
            }

            throw new Exception();
        }

        /// <summary>
        /// Tests the four corners of a small square around (x, y), in the order top-left,
        /// top-right, bottom-right, bottom-left. It returns the first shape found and null if none
        /// match; the point itself is never tested. Example: x 10.4, y 20.6 gives x 7.4 and 13.4,
        /// which round to 7 and 13, and y 17.6 and 23.6, which round to 18 and 24.
        /// </summary>
        public Shape GetShapeFromPoint(double x, double y)
        {
            var shape = (Shape)null;
            var left = Math.Round(x - HitTestLimit / 2);
            var right = Math.Round(x + HitTestLimit / 2);
            var top = Math.Round(y - HitTestLimit / 2);
            var bottom = Math.Round(y + HitTestLimit / 2);

            var points = new List<Avalonia.Point>();
            points.Add(new Avalonia.Point(left, top));
            points.Add(new Avalonia.Point(right, top));
            points.Add(new Avalonia.Point(right, bottom));
            points.Add(new Avalonia.Point(left, bottom));

            foreach (var p in points)
            {
                // InputHitTest yields one element per point. If that element is not a selectable
                // shape, the corner is passed over and shapes beneath it at that corner are not
                // considered.
                var intersected = _canvas.InputHitTest(p);
                if (intersected is InputElement inputElement)
                {
                    // A corner only counts when the hit control's DataContext is a Shape with
                    // Selectable set.
                    if (inputElement.DataContext is Shape s && s.Selectable)
                    {
                        shape = s;
                        break;
                    }
                }
            }
            return shape;
        }

        /// <summary>
        /// Each recolouring overload follows the same steps: check the control kind, read the mode
        /// from list[0], save the original brush once on Update and apply the debug brush, then
        /// write the saved brush back on Restore.
        /// </summary>
        private class Visitor : IShapeVisitor
        {
            private readonly DebugRender render;

            public Visitor(DebugRender render)
            {
                this.render = render ?? throw new ArgumentNullException(nameof(render));
            }

            /// <summary>
            /// Arc shapes are left unchanged in every mode.
            /// </summary>
            public void Visit(ArcShape shape, params object[] list)
            {
            }

            /// <summary>
            /// A connector gets a recoloured polyline plus two value labels. The source label may
            /// be shared: connectors on the same source jack reuse the first label found among
            /// srcJack.conns, so that jack shows one source label. The destination label is always
            /// this connector's own.
            /// </summary>
            public void Visit(ConnShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Polyline polyline) == false)
                {
                    return;
                }

                // list[0] must be a boxed ApplyMode. An empty list or a value of another type
                // makes this line throw.
                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        {
                            bool skip = false;

                            // A null TVSrc marks the first Update since creation or since Restore.
                            // Only then is the stroke saved and a source label built or borrowed;
                            // later Updates take the else branch and only refresh the label.
                            if (shape.DebugInfo.TVSrc is null)
                            {
                                // This save has no null check, so it recaptures the stroke at the
                                // start of each such cycle. After a Restore, that is the brush
                                // Restore wrote back.
                                shape.DebugInfo.SafeStroke = polyline.Stroke;
                                // Chooses Custom's Stroke if Custom is set. Otherwise it uses
                                // ActiveStroke when active, and when inactive it keeps the current
                                // stroke under UseOriginal or else uses InactiveStroke.
                                polyline.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? polyline.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;

                                // Looks for a sibling on the same source jack that already has a
                                // label. This connector's own TVSrc is still null here, so it can
                                // never match itself.
                                foreach (var item in shape.srcJack.conns)
                                {
                                    if (!(item.DebugInfo is null) && !(item.DebugInfo.TVSrc is null))
                                    {
                                        skip = true;
                                        // Borrowing stores the sibling's label here too, so later
                                        // Updates of either connector write their own value into
                                        // it. The shared label shows whichever connector was
                                        // updated last.
                                        shape.DebugInfo.TVSrc = item.DebugInfo.TVSrc;
                                        break;
                                    }
                                }

                                if (skip == false)
                                {
                                    var tv = MakeTvElement(shape);

                                    // The source label is added hidden. UpdateTv does not touch
                                    // IsVisible, and nothing in this class shows it again.
                                    tv.IsVisible = false;

                                    shape.DebugInfo.TVSrc = tv;

                                    // Measured before it is placed so that its height can set the
                                    // top offset.
                                    var size = GetSize(tv);

                                    // Without child shapes on the jack, the label's left edge goes
                                    // at the connection x minus the jack width plus 2, and its top
                                    // 2 units below the first point. Example: x 100, width 20,
                                    // first point y 50 gives left 82 and top 52.
                                    if (shape.srcJack.Childs is null)
                                    {
                                        Canvas.SetLeft(tv, shape.srcJack.GetConnectionPoint().x - shape.srcJack.Width + 2);
                                        Canvas.SetTop(tv, shape.points[0].y + 2);
                                    }
                                    else
                                    {
                                        // When the jack's first child is text, the label sits 2
                                        // units right of that text, with its bottom 1 unit above
                                        // the first point. Example: text X 40, width 30, point y
                                        // 50, label height 14 gives left 72 and top 35. Any other
                                        // first child leaves the label unpositioned.
                                        if (shape.srcJack.Childs[0] is TextShape label)
                                        {
                                            Canvas.SetLeft(tv, label.X + label.Width + 2);
                                            Canvas.SetTop(tv, shape.points[0].y - size.Height - 1);
                                        }
                                    }

                                    // Only a newly built label is added here; a borrowed one was
                                    // added by the connector that built it.
                                    render._canvas.Children.Add(tv);
                                }
                            }
                            else
                            {
                                // Refreshes an existing label: it changes the text if the value
                                // differs, then reapplies the stroke and label style, since
                                // IsActive or Custom may have changed.
                                if (shape.DebugInfo.TVSrc is Border tv)
                                {
                                    if (tv.Child is TextBlock tb)
                                    {
                                        if (!tb.Text.Equals(shape.DebugInfo.Value))
                                        {
                                            tb.Text = shape.DebugInfo.Value;
                                        }
                                    }

                                    // The stroke is reapplied without saving it again, so the
                                    // brush from the first Update stays the one Restore writes
                                    // back.
                                    polyline.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? polyline.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;

                                    UpdateTv(tv, shape); 
                                }
                            }

                            // The destination label is never shared and is added visible.
                            if (shape.DebugInfo.TVDst is null)
                            {
                                var tv = MakeTvElement(shape);

                                var size = GetSize(tv);

                                if (shape.dstJack.Childs is null)
                                {
                                    // SetRight measures from the canvas's right edge and uses the
                                    // canvas's explicit Width. This puts the label's right edge 8
                                    // units past the destination connection x. Example: width 800,
                                    // x 500 gives right 292, so the edge is at 508; the top is 3
                                    // below the last point.
                                    Canvas.SetRight(tv, render._canvas.Width - (shape.dstJack.GetConnectionPoint().x + 8));
                                    Canvas.SetTop(tv, shape.points[shape.points.Count - 1].y + 3);
                                }
                                else
                                {
                                    if (shape.dstJack.Childs[0] is TextShape label)
                                    {
                                        // Here the label's right edge lands 2 units left of the
                                        // text's X. Example: width 800, X 600 gives right 202, so
                                        // the edge is at 598; the label's bottom sits 1 unit above
                                        // the last point.
                                        Canvas.SetRight(tv, render._canvas.Width - label.X + 2);
                                        Canvas.SetTop(tv, shape.points[shape.points.Count - 1].y - size.Height - 1);
                                    }
                                }

                                shape.DebugInfo.TVDst = tv;
                                render._canvas.Children.Add(tv);
                            }
                            else
                            {
                                // Unlike the source label, the text is assigned without comparing
                                // first. The style refresh only runs when the child is a
                                // TextBlock.
                                if (shape.DebugInfo.TVDst is Border tv)
                                {
                                    if (tv.Child is TextBlock tb)
                                    {
                                        tb.Text = shape.DebugInfo.Value;
                                        UpdateTv(tv, shape);
                                    }
                                }
                            }
                        }
                        break;
                    case ApplyMode.Restore:
                        // When Update never saved a stroke, the current stroke is left as it is.
                        if (!(shape.DebugInfo.SafeStroke is null))
                        {
                            polyline.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        }

                        // This removes the source label even when it is shared with other
                        // connectors on the same jack. The references go with the labels, so a
                        // later Update makes and adds them again.
                        render._canvas.Children.Remove(shape.DebugInfo.TVSrc as Border);
                        shape.DebugInfo.TVSrc = null;

                        // Removal is skipped when no destination label exists, but the field is
                        // cleared either way.
                        if (!(shape.DebugInfo.TVDst is null))
                            render._canvas.Children.Remove(shape.DebugInfo.TVDst as Border);
                        shape.DebugInfo.TVDst = null;
                        break;
                }
            }

            /// <summary>
            /// Restyles an existing label with the same Custom or IsActive choice that
            /// MakeTvElement uses, so toggling IsActive or replacing Custom changes the label on
            /// the next Update.
            /// </summary>
            private void UpdateTv(Border border, Shape shape)
            {
                // A non-null Custom must be a DebugProps, because any other type makes each of
                // these casts throw.
                border.Padding = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvPaddingActive : TvPaddingInactive : ((DebugProps)shape.DebugInfo.Custom).TvPadding;

                border.BorderBrush = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvBorderBrushActive : TvBorderBrushInactive : ((DebugProps)shape.DebugInfo.Custom).TvBorderBrush;

                border.BorderThickness = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvBorderThicknessActive : TvBorderThicknessInactive : ((DebugProps)shape.DebugInfo.Custom).TvBorderThickness;

                border.Background = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvBackgroundActive : TvBackgroundInactive : ((DebugProps)shape.DebugInfo.Custom).TvBackground;

                // The font and foreground settings only apply when the border holds a TextBlock.
                if (border.Child is TextBlock tb)
                {
                    tb.Foreground = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvForegroundActive : TvForegroundInactive : ((DebugProps)shape.DebugInfo.Custom).TvForeground;

                    tb.FontWeight = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvFontWeightActive : TvFontWeightInactive : ((DebugProps)shape.DebugInfo.Custom).TvFontWeight;

                    tb.FontSize = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvFontSizeActive : TvFontSizeInactive : ((DebugProps)shape.DebugInfo.Custom).TvFontSize;
                }
            }

            /// <summary>
            /// Builds a label: a TextBlock whose Text and DataContext are DebugInfo.Value, wrapped
            /// in a styled Border. The caller positions it, stores it and adds it to the canvas.
            /// </summary>
            private Border MakeTvElement(ConnShape shape)
            {
                var tb = new TextBlock()
                {
                    DataContext = shape.DebugInfo.Value,
                    Text = shape.DebugInfo.Value,
                    Foreground = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvForegroundActive : TvForegroundInactive : ((DebugProps)shape.DebugInfo.Custom).TvForeground,
                    FontWeight = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvFontWeightActive : TvFontWeightInactive : ((DebugProps)shape.DebugInfo.Custom).TvFontWeight,
                    FontSize = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvFontSizeActive : TvFontSizeInactive : ((DebugProps)shape.DebugInfo.Custom).TvFontSize
                };

                var border = new Border();
                border.Padding = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvPaddingActive : TvPaddingInactive : ((DebugProps)shape.DebugInfo.Custom).TvPadding;
                border.BorderBrush = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvBorderBrushActive : TvBorderBrushInactive : ((DebugProps)shape.DebugInfo.Custom).TvBorderBrush;
                border.BorderThickness = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvBorderThicknessActive : TvBorderThicknessInactive : ((DebugProps)shape.DebugInfo.Custom).TvBorderThickness;
                border.Background = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? TvBackgroundActive : TvBackgroundInactive : ((DebugProps)shape.DebugInfo.Custom).TvBackground;
                border.Child = tb;

                return border;
            }

            /// <summary>
            /// Runs layout on the detached element with unlimited space, then arranges it at its
            /// desired size so that Bounds holds real dimensions. Callers use only the height, to
            /// place labels above a point.
            /// </summary>
            private Rect GetSize(InputElement tb)
            {
                tb.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
                tb.Arrange(new Avalonia.Rect(tb.DesiredSize));
                return new Rect(0, 0, tb.Bounds.Width, tb.Bounds.Height);
            }

            /// <summary>
            /// The stroke is saved only while none is saved, so repeated Updates never overwrite
            /// the original with a debug brush.
            /// </summary>
            public void Visit(ElliShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Ellipse ellipse) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeStroke is null)
                        {
                            shape.DebugInfo.SafeStroke = ellipse.Stroke;
                        }

                        ellipse.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? ellipse.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                        break;
                    case ApplyMode.Restore:
                        ellipse.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        break;
                }
            }

            /// <summary>
            /// Grid shapes are left unchanged in every mode.
            /// </summary>
            public void Visit(GridShape shape, params object[] list)
            {
            }

            /// <summary>
            /// Group shapes are left unchanged in every mode.
            /// </summary>
            public void Visit(GroupShape shape, params object[] list)
            {
            }

            /// <summary>
            /// Hubs recolour their fill as well as their stroke. Both originals are saved together
            /// under the SafeStroke check, so SafeFill is only captured while SafeStroke is still
            /// null.
            /// </summary>
            public void Visit(HubShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Ellipse ellipse) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeStroke is null)
                        {
                            shape.DebugInfo.SafeStroke = ellipse.Stroke;
                            shape.DebugInfo.SafeFill = ellipse.Fill;
                        }

                        ellipse.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? ellipse.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                        // The fill uses the fill brushes and DebugProps.Fill, and UseOriginal
                        // keeps the current fill.
                        ellipse.Fill = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveFill : DebugRender.UseOriginal ? ellipse.Fill : DebugRender.InactiveFill : ((DebugProps)shape.DebugInfo.Custom).Fill;
                        break;
                    case ApplyMode.Restore:
                        ellipse.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        ellipse.Fill = shape.DebugInfo.SafeFill as Brush;
                        break;
                }
            }

            /// <summary>
            /// Image shapes are left unchanged in every mode.
            /// </summary>
            public void Visit(ImageShape shape, params object[] list)
            {
            }

            /// <summary>
            /// InvShape instances are left unchanged in every mode.
            /// </summary>
            public void Visit(InvShape shape, params object[] list)
            {
            }

            /// <summary>
            /// A jack's control is a Line, and only its stroke changes.
            /// </summary>
            public void Visit(JackShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Line line) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeStroke is null)
                        {
                            shape.DebugInfo.SafeStroke = line.Stroke;
                        }

                        line.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? line.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                        break;
                    case ApplyMode.Restore:
                        line.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        break;
                }
            }

            /// <summary>
            /// The mode is read before the control check. Closed shapes expect a Polygon and open
            /// ones a Polyline; a control of the other kind returns with no change.
            /// </summary>
            public void Visit(LineShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];

                if (shape.closed)
                {
                    if ((render.ElementFromShape(shape) is Polygon polygon) == false)
                    {
                        return;
                    }

                    switch (mode)
                    {
                        case ApplyMode.Prepare:
                            break;
                        case ApplyMode.Update:
                            if (shape.DebugInfo.SafeStroke is null)
                            {
                                shape.DebugInfo.SafeStroke = polygon.Stroke;
                            }

                            polygon.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? polygon.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                            break;
                        case ApplyMode.Restore:
                            polygon.Stroke = shape.DebugInfo.SafeStroke as Brush;
                            break;
                    }
                }
                else
                {
                    if ((render.ElementFromShape(shape) is Polyline polyline) == false)
                    {
                        return;
                    }

                    switch (mode)
                    {
                        case ApplyMode.Prepare:
                            break;
                        case ApplyMode.Update:
                            if (shape.DebugInfo.SafeStroke is null)
                            {
                                shape.DebugInfo.SafeStroke = polyline.Stroke;
                            }

                            polyline.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? polyline.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                            break;
                        case ApplyMode.Restore:
                            polyline.Stroke = shape.DebugInfo.SafeStroke as Brush;
                            break;
                    }
                }
            }

            public void Visit(RectShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Rectangle rectangle) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeStroke is null)
                        {
                            shape.DebugInfo.SafeStroke = rectangle.Stroke;
                        }

                        rectangle.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? rectangle.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                        break;
                    case ApplyMode.Restore:
                        rectangle.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        break;
                }
            }

            /// <summary>
            /// Text shapes recolour their foreground, which is saved in SafeForeground. Without
            /// Custom they use the stroke brushes; with Custom they use DebugProps.TvForeground.
            /// </summary>
            public void Visit(TextShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is TextBlock textblock) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeForeground is null)
                        {
                            shape.DebugInfo.SafeForeground = textblock.Foreground;
                        }

                        textblock.Foreground = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? textblock.Foreground : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).TvForeground;
                        break;
                    case ApplyMode.Restore:
                        textblock.Foreground = shape.DebugInfo.SafeForeground as Brush;
                        break;
                }
            }

            /// <summary>
            /// Handles only the stroke, the same way as the other polygon shapes.
            /// </summary>
            public void Visit(JumpDstShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Polygon polygon) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeStroke is null)
                        {
                            shape.DebugInfo.SafeStroke = polygon.Stroke;
                        }

                        polygon.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? polygon.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                        break;
                    case ApplyMode.Restore:
                        polygon.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        break;
                }
            }

            /// <summary>
            /// Handles only the stroke, the same way as JumpDstShape.
            /// </summary>
            public void Visit(JumpSrcShape shape, params object[] list)
            {
                if ((render.ElementFromShape(shape) is Polygon polygon) == false)
                {
                    return;
                }

                var mode = (ApplyMode)list[0];

                switch (mode)
                {
                    case ApplyMode.Prepare:
                        break;
                    case ApplyMode.Update:
                        if (shape.DebugInfo.SafeStroke is null)
                        {
                            shape.DebugInfo.SafeStroke = polygon.Stroke;
                        }

                        polygon.Stroke = shape.DebugInfo.Custom is null ? shape.DebugInfo.IsActive ? DebugRender.ActiveStroke : DebugRender.UseOriginal ? polygon.Stroke : DebugRender.InactiveStroke : ((DebugProps)shape.DebugInfo.Custom).Stroke;
                        break;
                    case ApplyMode.Restore:
                        polygon.Stroke = shape.DebugInfo.SafeStroke as Brush;
                        break;
                }
            }

            /// <summary>
            /// Button widgets are left unchanged in every mode.
            /// </summary>
            public void Visit(ButtonWidget shape, params object[] list)
            {
            }
        }
    }
}
