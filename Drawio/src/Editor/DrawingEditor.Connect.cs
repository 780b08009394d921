using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Commands;
using Drawio.Media;
using Drawio.Shapes;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
    public partial class DrawingEditor
    {
        #region connectors
        /// <summary>
        /// A connector may start at the jack (the connector tool shows green, else red).
        /// </summary>
        public virtual bool CanBeginConnect(JackShape jack) => jack != null && !(jack.Parent is JumpSrcShape);

        public virtual bool CanConnect(JackShape beginJack, JackShape endJack)
            => beginJack != null && endJack != null && beginJack != endJack && beginJack.Parent != endJack.Parent
               && !(beginJack.conns?.Any(c => (c.srcJack == beginJack && c.dstJack == endJack) || (c.srcJack == endJack && c.dstJack == beginJack)) ?? false);

        protected virtual ConnectorType GetConnectorType(JackShape src, JackShape dst) => ConnectorType.Connection;

        /// <summary>
        /// Called when a new connector has joined its jacks (on its first Execute).
        /// </summary>
        protected virtual void ConnectorCreated(ConnShape connector)
        {
        }

        /// <summary>
        /// Draws a connector from src to dst as one step. With tc the connector branches off the
        /// connector tc.Conn (of the same source) at the point (tc.X, tc.Y), where a hub is put.
        /// </summary>
        public virtual ConnShape DrawConnector(JackShape src, JackShape dst, TargetConnector tc)
        {
            if (!CanConnect(src, dst))
                return null;
            // The source is the output side.
            if (src.side == JackSide.Left && dst.side != JackSide.Left)
                (src, dst) = (dst, src);
            var command = MakeConnectorCommand(src, dst, GetConnectorType(src, dst), tc);
            PushCommand(command);
            return command.Connector;
        }

        /// <summary>
        /// The command that draws a connector (not yet done).
        /// </summary>
        public ConnectorCommand MakeConnectorCommand(JackShape src, JackShape dst, ConnectorType type, TargetConnector tc)
        {
            // The source is the output side, whichever jack the drag began at.
            if (src.side == JackSide.Left && dst.side != JackSide.Left)
                (src, dst) = (dst, src);
            var page = activePage;
            var conn = new ConnShape { srcJack = src, dstJack = dst, Type = type, Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
            var prev = selected.ToList();
            // A further connector of a source jack branches off the ones it has: a hub marks the
            // branch. The connector holds its hub from the start, so that after an undo the view
            // still finds the hub to take off the page.
            HubShape hub = conn.Hub = tc?.Conn != null || (src.conns?.Count ?? 0) > 0
                ? new HubShape { Pen = conn.Pen.Clone(), Fill = new Fill(conn.Pen.Color) }
                : null;
            return new ConnectorCommand(this, Strings.CmdDrawConnector, conn,
                () => new object[] { page.Shapes, src, dst, conn, hub }.Concat(src.conns ?? new List<ConnShape>()).Concat((src.conns ?? new List<ConnShape>()).Select(c => (object)c.Hub)),
                () =>
                {
                    src.AddConnector(conn);
                    dst.AddConnector(conn);
                    conn.Route();
                    if (hub != null)
                    {
                        src.AddHub(hub);
                        hub.Owner = page;
                        page.Shapes.Add(hub);
                    }
                    conn.Owner = page;
                    page.Shapes.Add(conn);
                    ShapeTools.SetHubsPositions(src);
                    ConnectorCreated(conn);
                },
                done =>
                {
                    UpdateJumpSigns(src);
                    // Hubs of the other branches are drawn (or removed) with the source's hubs;
                    // the view marks each one, so the selection is marked after them.
                    foreach (var other in src.conns.Where(c => c != conn))
                        RaiseConnResized(other);
                    SetSelection(done ? new List<Shape> { conn } : prev);
                    RaiseShapeAdded(new ShapeEventArgs { Shape = conn, Executed = done, PrevSelected = prev });
                });
        }

        /// <summary>
        /// A new route for the connector (a segment dragged).
        /// </summary>
        public void ModifyConnector(ConnShape conn, List<_Point> points)
        {
            if (conn == null || points == null || points.Count < 2)
                return;
            var route = points.Select(p => new _Point(p)).ToList();
            PushCommand(PageEdit(Strings.CmdChangeConnector, () => Touched(new[] { conn }),
                () =>
                {
                    conn.points = route.Select(p => new _Point(p)).ToList();
                    conn.UpdateFrame();
                    if (conn.inversion != null)
                        conn.inversion.Center = conn.points[conn.points.Count - 1];
                    ShapeTools.SetHubsPositions(conn.srcJack);
                },
                done =>
                {
                    RaiseConnResized(conn);
                    if (conn.inversion != null)
                        RaiseShapeModified(new ShapeEventArgs { Shape = conn.inversion, Executed = done, PrevSelected = null });
                }));
        }

        /// <summary>
        /// Shows or hides the inversion mark at the end of the connector (it follows data that
        /// has its own undo).
        /// </summary>
        public void SetConnectorInversion(Page page, ConnShape conn, bool value)
        {
            if (conn == null || page == null)
                return;
            if (value && conn.inversion == null && conn.points.Count > 0)
            {
                conn.inversion = new InvShape { Owner = page, Pen = conn.Pen?.Clone(), Fill = new Fill(Colors.White) };
                conn.inversion.Center = conn.points[conn.points.Count - 1];
                page.Shapes.Add(conn.inversion);
                if (page == activePage)
                    RaiseInversion(conn, true);
            }
            else if (!value && conn.inversion != null)
            {
                if (page == activePage)
                    RaiseInversion(conn, false);
                page.Shapes.Remove(conn.inversion);
                conn.inversion = null;
            }
        }
        #endregion

        #region jumps
        protected virtual string GetJumpSourceText(JackShape src) => src?.Parent?.GetType().Name ?? string.Empty;

        protected virtual string GetJumpDestinationText(JackShape src) => GetJumpSourceText(src);

        /// <summary>
        /// When the jack is a jump destination's, rebuilds its signs (the inputs its connectors
        /// feed) and the label of its source.
        /// </summary>
        private void UpdateJumpSigns(JackShape jack)
        {
            if (!(jack?.Parent is JumpDstShape jump))
                return;
            jump.Signs = (jack.conns ?? new List<ConnShape>()).Select(c => GetJumpDestinationText(c.dstJack)).ToList();
            jump.SrcJump?.UpdateDestSigns();
        }

        /// <summary>
        /// A jump source at (x, y), joined to the output jack: its link goes on at the jump's
        /// destinations. A jack has one jump source at most.
        /// </summary>
        public void AddJumpSource(double x, double y, JackShape jack)
        {
            if (jack == null || (jack.conns?.Any(c => c.dstJack?.Parent is JumpSrcShape) ?? false))
                return;
            var page = activePage;
            var prev = selected.ToList();
            var jump = new JumpSrcShape { X = x, Y = y - drawing.JumpHeight / 2, Width = drawing.JumpWidth, Height = drawing.JumpHeight, Owner = page, Data = jack.Data, Caption = GetJumpSourceText(jack), Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
            var jumpJack = new JackShape(JackSide.Left, jump.X - GridStep, y, GridStep) { Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
            // The label is the first attached shape of a jump.
            var label = new TextShape(jump.X, jump.Y + jump.Height, jump.Caption, GetDefaultJackFont());
            label.Measure(TextMeter ?? drawing.TextMeter);
            jump.AddChild(label);
            jump.AddChild(jumpJack);
            var conn = new ConnShape { srcJack = jack, dstJack = jumpJack, Type = ConnectorType.Connection, Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
            PushCommand(PageEdit(Strings.CmdAddJump, () => new object[] { page.Shapes, jack, conn }.Concat(jump.DeepList()),
                () =>
                {
                    AddToPage(page, jump);
                    jack.AddConnector(conn);
                    jumpJack.AddConnector(conn);
                    conn.Route();
                    conn.Owner = page;
                    page.Shapes.Add(conn);
                    ConnectorCreated(conn);
                },
                done =>
                {
                    SetSelection(done ? new List<Shape> { jump } : prev);
                    RaiseShapeAdded(new ShapeEventArgs { Shape = jump, Executed = done, PrevSelected = prev });
                    RaiseShapeAdded(new ShapeEventArgs { Shape = conn, Executed = done, PrevSelected = done ? new List<Shape> { jump } : prev });
                }));
        }

        /// <summary>
        /// A destination of the jump source at (x, y): the source's link shown again, with an
        /// output jack to connect from.
        /// </summary>
        public JumpDstShape AddJumpDestination(double x, double y, JumpSrcShape src)
        {
            if (src == null)
                return null;
            var page = activePage;
            var prev = selected.ToList();
            var jump = new JumpDstShape { X = x - drawing.JumpWidth / 2, Y = y - drawing.JumpHeight / 2, Width = drawing.JumpWidth, Height = drawing.JumpHeight, Owner = page, SrcJump = src, Data = src.Data, Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
            var label = new TextShape(jump.X, jump.Y - 14, src.Caption, GetDefaultJackFont());
            label.Measure(TextMeter ?? drawing.TextMeter);
            jump.AddChild(label);
            var jack = new JackShape(JackSide.Right, jump.X + jump.Width, jump.Y + jump.Height / 2, GridStep) { Data = src.Data, Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
            jump.AddChild(jack);
            PushCommand(PageEdit(Strings.CmdAddJumpTarget, () => new object[] { page.Shapes, src }.Concat(jump.DeepList()),
                () =>
                {
                    AddToPage(page, jump);
                    (src.DestJumps ??= new List<JumpDstShape>()).Add(jump);
                },
                done =>
                {
                    SetSelection(done ? new List<Shape> { jump } : prev);
                    RaiseShapeAdded(new ShapeEventArgs { Shape = jump, Executed = done, PrevSelected = prev });
                }));
            return jump;
        }
        #endregion

        #region jacks
        public JackShape AddInput(string label, object data, string cmdTitle) => AddJack(JackSide.Left, label, data, cmdTitle);

        public JackShape AddOutput(string label, object data, string cmdTitle) => AddJack(JackSide.Right, label, data, cmdTitle);

        /// <summary>
        /// A jack with a label on the left (input) or right (output) side of the single selected
        /// shape, below the jacks already on that side.
        /// </summary>
        private JackShape AddJack(JackSide side, string text, object data, string title)
        {
            if (selected.Count != 1 || selected[0] is JackShape)
                return null;
            var page = activePage;
            var parent = selected[0];
            int step = Math.Max(GridStep, 5);
            int count = parent.Childs?.OfType<JackShape>().Count(j => j.side == side) ?? 0;
            double y = parent.Y + step * (count + 1);
            double size = step * 2;
            var jack = new JackShape(side, side == JackSide.Left ? parent.X - size : parent.X + parent.Width, y, size)
            {
                Data = data,
                // A jack is drawn as a bold stub, which also makes it easy to hit with the pointer.
                Pen = new Pen(parent.Pen?.Color ?? ActivePen.Color, 2),
                Fill = parent.Fill?.Clone() ?? ActiveFill.Clone()
            };
            var label = new TextShape(jack.X, y, text ?? string.Empty, GetDefaultJackFont());
            label.Measure(TextMeter ?? drawing.TextMeter);
            label.Y = y - label.Height;
            jack.AddChild(label);
            PushCommand(PageEdit(title, () => new object[] { page.Shapes, parent, jack, label },
                () =>
                {
                    parent.AddChild(jack);
                    AddToPage(page, jack);
                },
                done => RaiseJackAdded(new JackEventArgs { Executed = done, Jack = jack })));
            return jack;
        }

        /// <summary>
        /// Removes the jack with its label and connectors.
        /// </summary>
        public void DeleteJack(JackShape jack, string cmdTitle)
        {
            if (jack == null)
                return;
            var page = activePage;
            var delete = DeleteList(new[] { jack });
            var touched = new List<object> { page.Shapes };
            touched.AddRange(Touched(delete));
            if (jack.Parent != null)
                touched.Add(jack.Parent);
            var conns = delete.OfType<ConnShape>().ToList();
            var others = delete.Where(s => !jack.DeepList().Contains(s)).ToList();
            var indexes = new Dictionary<Shape, int>();
            var sel = selected.ToList();
            PushCommand(PageEdit(cmdTitle, () => touched,
                () =>
                {
                    Detach(page, delete, conns, indexes);
                    jack.Parent?.RemoveChild(jack);
                    page.Shapes.RemoveAll(delete.Contains);
                },
                done =>
                {
                    others.ForEach(s => s.SavedIndex = indexes.TryGetValue(s, out var i) ? i : 0);
                    SetSelection(done ? sel.Where(s => !delete.Contains(s)).ToList() : sel);
                    RaiseJackDeleted(new JackEventArgs { Executed = done, Jack = jack });
                    if (others.Count > 0)
                        RaiseShapesDeleted(new ShapesDeletedEventArgs { Executed = done, DelList = others.OrderBy(s => s.SavedIndex).ToList(), SelList = selected.ToList() });
                }));
        }
        #endregion
    }
}
