/*
 * Implements the connector tool. CursorOver marks a jack under the pointer with an aim rectangle,
 * green or red as editor.CanBeginConnect decides. Draw then runs a Start/Resume/Stop gesture: it
 * shows a temporary line from the starting jack and retargets it to another jack or to a position
 * on an existing connector. On Stop it asks the editor to draw a connector or to add a jump
 * source. Move, Size, JackMoving and JackSizing rebuild the connector's temporary point list pts
 * during Resume and pass it to render; Size commits it to the editor on Stop. The fields captured,
 * beginJack, endJack, endConn and canConnect carry state between the phases of one gesture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools
{
    /// <summary>
    /// Clas ConnTool.
    /// </summary>
    internal class ConnTool : Tool
    {
        /// <summary>
        /// Temporary line shown on the mark canvas while dragging. It is added at Start only when
        /// the starting jack returns a connection point, and it is removed at Stop when a drag was
        /// captured.
        /// </summary>
        private readonly Line charact;
        /// <summary>
        /// Jack where the drag began. CursorOver also sets it to the hovered jack, but Draw Start
        /// always replaces it with the jack at the press point.
        /// </summary>
        private JackShape beginJack;
        /// <summary>
        /// Target jack during Resume. It is cleared when the target is a connector, so at Stop a
        /// jack target takes precedence over endConn.
        /// </summary>
        private JackShape endJack;
        /// <summary>
        /// Marker square drawn over a jack or a connector position. Its stroke is green when the
        /// link is allowed and red otherwise.
        /// </summary>
        private readonly Rectangle aim;
        private readonly SolidColorBrush aimEnabledBrush = new SolidColorBrush(Brushes.Green.Color, 1);
        private readonly SolidColorBrush aimDisabledBrush = new SolidColorBrush(Brushes.Red.Color, 1);
        /// <summary>
        /// Records whether CursorOver showed the aim, so that leaving a jack hides it once.
        /// </summary>
        private bool aimVisible;
        /// <summary>
        /// Result of the latest editor.CanConnect check during Resume. At Stop it decides whether a
        /// connector is drawn at all.
        /// </summary>
        private bool canConnect;
        /// <summary>
        /// Set on each Resume when a jump may be created at the release point.
        /// </summary>
        private bool canCreateJump;
        /// <summary>
        /// True while a gesture of this tool is in progress: a Draw started on a jack, a group Move
        /// with both ends selected, a Size with a valid point id, or a JackMoving between Start and
        /// Stop.
        /// </summary>
        private bool captured;
        /// <summary>
        /// Point id stored at Size Start and reused on every Resume of the same gesture.
        /// </summary>
        private int iSegment;
        /// <summary>
        /// Latest position returned by FindPosition on a hovered connector.
        /// </summary>
        private TargetConnector targetConn;
        /// <summary>
        /// Connector position chosen as the target. It is reset at every Draw Start and Stop.
        /// </summary>
        private TargetConnector endConn;

        /// <summary>
        /// Constructor of ConnTool class.
        /// </summary>
        /// <param name="driver">Driver</param>
        public ConnTool(Driver driver) : base(driver)
        {
            this.charact = new Line()
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };

            // With b = 10 the aim is a square 15 units on each side.
            int b = 10;
            aim = new Rectangle()
            {
                Width = b * 1.5,
                Height = b * 1.5,
                StrokeThickness = 2
            };
        }

        public override Cursor Cursor { get { return Resource.CrConnect; } }
        public override Type ShapeType
        {
            get
            {
                return typeof(ConnShape);
            }
        }

        public override DrawTool DrawTool { get { return DrawTool.Connector; } }

        public override void CursorOver(double x, double y)
        {
            // The lookup is filtered to jacks, so hovering labels or other shapes does not mark
            // anything.
            var sh = render.GetShapeFromPoint(x, y, typeof(JackShape));
            if(sh != null)
            {
                var jack = sh as JackShape;
                if(jack != null)
                {
                    // The aim colour shows whether the editor lets a connector begin at this jack.
                    ShowAim(jack, editor.CanBeginConnect(jack));
                    aimVisible = true;
                    beginJack = jack;
                }
                else
                    HideAim();
            }
            else
            {
                // The aim is hidden only when it was shown earlier, which avoids repeated canvas
                // lookups on every pointer move.
                if(aimVisible)
                {
                    aimVisible = false;
                    HideAim();
                }
                beginJack = null;
            }
             
        }

        public override void Draw(DrawState state, double x, double y)
        {
            if(state == DrawState.Start)
            {
                // Removes an aim left over from hovering before the drag begins.
                HideAim();
                beginJack = render.GetShapeFromPoint(x, y, typeof(JackShape)) as JackShape;
                endConn = null;
                if(beginJack != null) // is draw started above jack?
                {
                    captured = true;
                    var pt = beginJack.GetConnectionPoint();
                    // Without a connection point, captured is still set but no preview line is
                    // added.
                    if(pt != null)
                    {
                        charact.StartPoint = new Point(pt.x, pt.y);
                        charact.EndPoint = new Point(pt.x, pt.y);
                        canvas.Children.Add(charact);
                    }
                }
                else
                    captured = false;
            }
            else if(state == DrawState.Resume)
            {
                // Resume does nothing unless the press landed on a jack.
                if(!captured || beginJack == null)
                    return;
                // A jack under the pointer wins over its label drawn over it.
                var sh = render.GetShapeFromPoint(x, y, typeof(JackShape)) ?? render.GetShapeFromPoint(x, y);
                // Scans the connectors of beginJack. If any of them already ends at a jack whose
                // parent is a JumpSrcShape, a second jump is not allowed.
                bool hasJump = false;
                if(beginJack.conns != null)
                {
                    foreach(ConnShape c in beginJack.conns)
                    { // do not draw second jump from given jack
                        if(c.dstJack.Parent is JumpSrcShape)
                        {
                            hasJump = true;
                            break;
                        }
                    }
                }

                // A jump is allowed only over empty space, only if beginJack has no jump yet, and
                // only if beginJack does not belong to a JumpDstShape.
                canCreateJump = sh == null && !hasJump && !(beginJack.Parent is JumpDstShape); // create jump on empty space
                if(sh != null) // is cursor above a shape
                {
                    var jack = sh as JackShape; // is shape the jack
                    // Hovering over the start jack itself falls through to the connector branch,
                    // where it is treated as no target.
                    if(jack != null && jack != beginJack) // above diff jack
                    {
                        endConn = null;
                        endJack = jack;
                        canConnect = editor.CanConnect(beginJack, endJack);
                        if(!canConnect)
                            HideAim();
                        else
                        {
                            ShowAim(endJack, canConnect);
                            var pt = endJack.GetConnectionPoint();
                            // Snaps the line end to the target jack. For example, pointer (103,
                            // 48) with a connection point of (100, 50) ends the line at (100, 50).
                            x = pt.x;
                            y = pt.y;
                        }
                    }
                    else
                    { // cursor may be above a connector
                        var conn = sh as ConnShape;
                        if(conn != null)
                        {
                            endJack = null;
                            // Linking into an existing connector is checked against that
                            // connector's source jack, not the connector itself.
                            canConnect = editor.CanConnect(beginJack, conn.srcJack);
                            if(!canConnect)
                            { // if connection not possible
                                HideAim();
                            }
                            else
                            {
                                // The found position is filled with its connector and the raw
                                // pointer coordinates, so Stop can insert the link there.
                                targetConn = conn.FindPosition(x, y); // get nearst virtual position above connector
                                if(targetConn != null)
                                { // if position found
                                    targetConn.Conn = conn;
                                    targetConn.X = x;
                                    targetConn.Y = y;
                                    endConn = targetConn;
                                    // Combined with the -5 offsets in ShowAim, pointer (100, 50)
                                    // places the aim's left edge at 93 and its top at 44.
                                    ShowAim(x - 2, y - 1, canConnect);
                                }
                                else
                                {
                                    endConn = null;
                                    HideAim();
                                }
                            }
                        }
                        else
                        { // no object is the target for the connector
                            // The pointer is over a shape that is neither a jack nor a connector.
                            endConn = null;
                            canConnect = false;
                            HideAim();
                        }
                    }
                }
                else // no target at all
                {
                    // Only canConnect is cleared here. That is enough, because Stop reads endJack
                    // and endConn only when canConnect is true.
                    canConnect = false;
                    HideAim();
                }
                // The line end follows the pointer, or the snapped jack point when one was found.
                charact.EndPoint = new Point(x, y);
            }
            else  if(state == DrawState.Stop)
            {
                if(captured)
                {
                    canvas.Children.Remove(charact);
                    if(canConnect)
                    {
                        if(beginJack != null)
                        { // begin from jack
                            // A jack target wins over a connector target.
                            if(endJack != null) // to jack
                                editor.DrawConnector(beginJack, endJack, null);
                            else if(endConn != null)
                            { // to connector
                                // For a Center jack the connector's source jack becomes the first
                                // argument and beginJack the second. For other jacks beginJack is
                                // the source.
                                if(beginJack.side == JackSide.Center) // is the jack electric
                                    editor.DrawConnector(endConn.Conn.srcJack, beginJack, endConn);
                                else
                                { // direct connection
                                    // No connector is drawn when beginJack is already the source
                                    // of the target connector.
                                    if(beginJack != endConn.Conn.srcJack)
                                        editor.DrawConnector(beginJack, endConn.Conn.srcJack, endConn);
                                }
                            }
                        }
                        else
                            MarkShapeUnderCursor(x, y); // mark shape under cursor
                    }
                    else if(canCreateJump)
                    {
                        canCreateJump = false;
                        // A jump source is added only from a right-side jack, at the release
                        // point.
                        if(beginJack != null && beginJack.side == JackSide.Right)
                            editor.AddJumpSource(x, y, beginJack);
                    }
                    beginJack = endJack = null;
                }
                else
                    MarkShapeUnderCursor(x, y);
                // Cleared in both branches, so no connector position outlives the gesture.
                endConn = null;
            }
        }

        public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        {
            // Any shape that is not a ConnShape throws ArgumentException.
            ConnShape conn = shape as ConnShape;
            if(conn == null)
                throw new ArgumentException("shape");
            // Only group moves are handled: the connector must be among several selected shapes,
            // otherwise nothing happens.
            if(editor.Selected.Count() > 1 && editor.Selected.Contains(shape))
            { // if move group of shapes
                var src = conn.srcJack.Parent;
                var dst = conn.dstJack.Parent;
                switch(state)
                {
                    case DrawState.Start:
                        // The connector follows the group only when the parents of both of its
                        // jacks are also selected. Otherwise it stays untouched for the whole
                        // gesture.
                        captured = editor.Selected.Contains(src) && editor.Selected.Contains(dst); // are both jacks in selected shape
                        if(!captured)
                            return;
                        conn.pts = new List<_Point>(); // store old point values
                        break;
                    case DrawState.Resume:
                        if(!captured || conn.pts == null)
                            return;
                        // pts is rebuilt from the unchanged points on each Resume, offset by dx
                        // and dy. For example, point (10, 20) with dx = 5 and dy = -3 becomes (15,
                        // 17).
                        conn.pts.Clear();
                        conn.points.ForEach(p => // update new point values 
                        {
                            conn.pts.Add(new _Point(p.x + dx, p.y + dy));
                        });
                        if (conn.Hub != null)
                            conn.Hub.TempCenter = new _Point(conn.Hub.Center.x + dx, conn.Hub.Center.y + dy);
                        render.Update(conn);
                        if (conn.Hub != null)
                            render.HubUpdate(conn.Hub, conn.Hub.tempx, conn.Hub.tempy);
                        if (conn.inversion != null)
                        {
                            // The inversion marker is drawn 3 units up and left of the last point.
                            // For example, last point (40, 60) gives (37, 57).
                            var pt = conn.pts[conn.pts.Count - 1];
                            render.InversionUpdate(conn.inversion, pt.x - 3, pt.y - 3);
                        }
                        marker.Move(shape, dx, dy);
                        break;
                    case DrawState.Stop:
                        captured = false;
                        // Only the temporary list is dropped. points itself is not changed here.
                        conn.pts = null; // clear old point values
                        break;
                }
            }
        }

        public override void MoveFromGroup(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        {
            ConnShape conn = shape as ConnShape;
            if(conn == null)
                throw new ArgumentException("shape");
            // conn.pts must already exist. Entries are appended to it, not cleared.
            conn.points.ForEach(p => conn.pts.Add(new _Point(p.x + dx, p.y + dy)));
            render.Update(conn);
        }

        public void JackMoving(DrawState state, ConnShape conn, JackShape jack, double dx, double dy)
        {
            // The connection point is read before the switch, so the jack must return one in every
            // state.
            var pt = jack.GetConnectionPoint();
            switch(state)
            {
                case DrawState.Start:
                    captured = true;
                    conn.CalculateStart(jack);
                    break;
                case DrawState.Resume:
                    // The moving end is placed at the jack's connection point plus the drag
                    // offset.
                    conn.Calculate(jack, pt.x + dx, pt.y + dy);
                    ShapeTools.SetHubsPositions(conn.srcJack, captured);
                    render.Update(conn);
                    render.HubsUpdate(conn.srcJack, captured);
                    // The inversion is redrawn only when Calculate left a temporary point list.
                    if (conn.inversion != null && conn.pts != null)
                    {
                        var point = conn.pts[conn.pts.Count - 1];
                        render.InversionUpdate(conn.inversion, point.x - 3, point.y - 3);
                    }
                    break;
                case DrawState.Stop:
                    captured = false;
                    // CalculateStop ends the gesture; afterwards the inversion is moved to the
                    // last point in points.
                    conn.CalculateStop();
                    if (conn.inversion != null)
                        conn.inversion.Center = conn.points[conn.points.Count - 1];
                    break;
            }
        }

        public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y)
        {
            ConnShape conn = shape as ConnShape;
            if(conn == null)
                throw new ArgumentException("shape");
            // Point editing applies only when this connector is the single selected shape.
            if(editor.Selected.Count() == 1 && editor.Selected.First() == conn) // resize only solititary shape
            {
                // dx and dy are passed through driver.Arrange before any state is handled.
                driver.Arrange(ref dx);
                driver.Arrange(ref dy);
                switch(state)
                {
                    case DrawState.Start:
                        captured = false;
                        iSegment = id; // store id of a point
                        // An id below 0 leaves captured false, so the following Resume and Stop
                        // steps do nothing.
                        captured = iSegment > -1;
                        conn.pts = new List<_Point>();
                        break;
                    case DrawState.Resume:
                        if(!captured)
                            return;
                        if (editor.SnapToGrid)
                        {
                            { // snap to drawing grid
                                var gs = editor.drawing.GridStep;
                                var half = gs / 2;
                                var  (portX, portY) = editor.Selected.First().GetSizePort(id, gs);
                                // Rounds the offset to the nearer grid line. With GridStep 10
                                // (half 5), portX 3 gives dx -= 3 and portY 7 gives dy += 3.
                                dx += portX < half ? -portX : gs - portX;
                                dy += portY < half ? -portY : gs - portY;
                            }
                        }
                        // Copying from points each time keeps successive Resume offsets from
                        // adding up.
                        conn.pts.Clear();
                        conn.points.ForEach(p => // update point list
                        {
                            conn.pts.Add(new _Point(p));
                        });
                        // The offset is applied around the point or segment stored at Start.
                        ConnShape.ModifySegment(iSegment, dx, dy, conn.pts);
                        ShapeTools.SetHubsPositions(conn.srcJack, captured);
                        render.Update(conn);
                        // Hubs are redrawn only when the source jack has more than one connector.
                        if(conn.srcJack.conns.Count > 1)
                            render.HubsUpdate(conn.srcJack, true);
                        marker.ReselectConnector(conn, conn.pts);
                        break;
                    case DrawState.Stop:
                        if(!captured)
                            return;
                        captured = false;
                        // The change reaches the editor only if the trimmed list is non-empty and
                        // differs from the current points.
                        ConnShape.TruncLines(conn.pts);
                        if(conn.pts.Count > 0 && !conn.PointsEquals())
                            editor.ModifyConnector(conn, conn.pts); // call operation on editor
                        conn.pts = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Does nothing, so group resizing neither recalculates nor redraws a connector through
        /// this tool.
        /// </summary>
        public override void SizeFromGroup(DrawState state, Shape shape, List<Rect> bounds, int id, _Point offset, Rect oldBound, _Point center, _Point org)
        {
        }

        public void JackSizing(DrawState state, ConnShape conn, JackShape jack, Rect bound)
        {
            if(conn == null)
                throw new ArgumentNullException(nameof(conn));
            if(jack == null)
                throw new ArgumentNullException(nameof(jack));
            switch(state)
            {
                case DrawState.Start:
                    conn.CalculateStart(jack);
                    if (conn.Hub != null)
                    {
                        // The hub's temporary coordinates start at its current position.
                        conn.Hub.tempx = conn.Hub.X;
                        conn.Hub.tempy = conn.Hub.Y;
                    }
                    break;
                case DrawState.Resume:
                    // A right-side jack is attached at its right edge. For example, bound.X 100
                    // with size 8 gives 108.
                    if (jack.side == JackSide.Right)
                        bound.X += jack.size;
                    conn.Calculate(jack, bound.X, bound.Y);
                    render.Update(conn);
                    if (conn.Hub != null)
                    {
                        ShapeTools.SetHubsPositions(conn.srcJack);
                        render.HubsUpdate(conn.srcJack, true);
                    }
                    if (conn.inversion != null)
                    {
                        // Relies on Calculate having filled conn.pts.
                        var point = conn.pts[conn.pts.Count - 1];
                        render.InversionUpdate(conn.inversion, point.x - 3, point.y - 3);
                    }
                    break;
                case DrawState.Stop:
                    conn.CalculateStop();
                    if (conn.inversion != null)
                        conn.inversion.Center = conn.points[conn.points.Count - 1];
                    break;
            }
        }

        private void ShowAim(JackShape jack, bool canConnect)
        {
            aim.Stroke = canConnect ? aimEnabledBrush : aimDisabledBrush;
            // Checking Contains first keeps the aim from being added to the canvas twice.
            if(!canvas.Children.Contains(aim))
                canvas.Children.Add(aim);
            // For a Center jack the aim is aligned to the jack's right edge; for other jacks it
            // sits at jack.X. Vertically it is centred on jack.Y: with jack.Y 40 the top is 40 -
            // 7.5 + 0.5 = 33.
            Canvas.SetLeft(aim, jack.side == JackSide.Center ? jack.X + jack.Width - aim.Width + 0.5 : jack.X);
            Canvas.SetTop(aim, jack.Y - aim.Height / 2 + 0.5);
        }

        private void ShowAim(double x, double y, bool canConnect)
        {
            aim.Stroke = canConnect ? aimEnabledBrush : aimDisabledBrush;
            if(!canvas.Children.Contains(aim))
                canvas.Children.Add(aim);
            // Pointer position (x, y) puts the aim's top-left corner at (x - 5, y - 5).
            Canvas.SetLeft(aim, x - 5);
            Canvas.SetTop(aim, y - 5);
        }

        /// <summary>
        /// The aim left over a jack goes with the tool.
        /// </summary>
        public override void Deactivate()
        {
            // The base call runs Finish and unselects all shapes before the aim is cleared.
            base.Deactivate();
            aimVisible = false;
            HideAim();
        }

        /// <summary>
        /// Hide an aim rectangle while moving
        /// </summary>
        public void HideAim()
        {
            if(canvas.Children.Contains(aim))
                canvas.Children.Remove(aim);
        }
    }
}
