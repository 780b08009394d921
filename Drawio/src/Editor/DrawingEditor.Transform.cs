using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Shapes;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
    public partial class DrawingEditor
    {
        /// <summary>
        /// The shapes with everything attached at any depth (members of groups, jacks, labels).
        /// </summary>
        protected internal static List<Shape> Deep(IEnumerable<Shape> roots)
        {
            var list = new List<Shape>();
            foreach (var s in roots)
                foreach (var d in s.DeepList())
                    if (!list.Contains(d))
                        list.Add(d);
            return list;
        }

        /// <summary>
        /// Everything a change of the shapes' geometry can touch: the shapes, the connectors of
        /// their jacks with the hubs and inversion marks of every connector of the same source.
        /// </summary>
        protected internal static List<object> Touched(IEnumerable<Shape> roots)
        {
            var deep = Deep(roots);
            var result = new List<object>(deep);
            foreach (var conn in Connectors(deep))
            {
                if (!result.Contains(conn))
                    result.Add(conn);
                foreach (var c in (IEnumerable<ConnShape>)conn.srcJack?.conns ?? new[] { conn })
                {
                    foreach (var o in new Shape[] { c, c.srcJack, c.dstJack })
                        if (o != null && !result.Contains(o))
                            result.Add(o);
                    if (c.Hub != null && !result.Contains(c.Hub))
                        result.Add(c.Hub);
                    if (c.inversion != null && !result.Contains(c.inversion))
                        result.Add(c.inversion);
                }
            }
            return result;
        }

        private static List<ConnShape> Connectors(IEnumerable<Shape> deep)
        {
            var conns = deep.OfType<ConnShape>().ToList();
            foreach (var jack in deep.OfType<JackShape>())
                jack.conns?.ForEach(c => { if (!conns.Contains(c)) conns.Add(c); });
            return conns;
        }

        /// <summary>
        /// Routes again the connectors that have one end among the shapes (the other end stayed).
        /// </summary>
        private static void RouteLoose(List<Shape> deep)
        {
            foreach (var c in Connectors(deep))
            {
                bool src = c.srcJack == null || deep.Contains(c.srcJack);
                bool dst = c.dstJack == null || deep.Contains(c.dstJack);
                if (src != dst)
                    c.Route();
            }
            foreach (var src in Connectors(deep).Select(c => c.srcJack).Where(j => j != null).Distinct().ToList())
                ShapeTools.SetHubsPositions(src);
        }

        /// <summary>
        /// Moves the selection (with attached shapes and connectors) by (dx, dy).
        /// </summary>
        public void MoveSelected(double dx, double dy)
        {
            if (selected.Count == 0 || (dx == 0 && dy == 0))
                return;
            var roots = selected.ToList();
            List<Shape> changed = null;
            PushCommand(PageEdit(Strings.CmdMove, () => Touched(roots),
                () =>
                {
                    changed = Shape.MoveShapes(roots, dx, dy);
                    foreach (var src in changed.OfType<ConnShape>().Select(c => c.srcJack).Where(j => j != null).Distinct().ToList())
                        ShapeTools.SetHubsPositions(src);
                },
                done =>
                {
                    SetSelection(roots);
                    RaiseShapesMoved(new ShapesMoveEventArgs { DeepList = changed, SelList = roots, Dx = done ? dx : -dx, Dy = done ? dy : -dy, Executed = done });
                }));
        }

        /// <summary>
        /// Drags handle id of every selected shape by (dx, dy).
        /// </summary>
        public void SizeSelected(int id, double dx, double dy)
        {
            // A connector has no frame to resize: its dragged segment is already committed
            // (ModifyConnector) when the driver finishes the drag here.
            if (selected.Count == 0 || (dx == 0 && dy == 0) || selected.All(s => s is ConnShape))
                return;
            var roots = selected.ToList();
            var changed = new List<Shape>();
            PushCommand(PageEdit(Strings.CmdResize, () => Touched(roots),
                () =>
                {
                    foreach (var s in roots)
                        foreach (var c in s.Resize(id, dx, dy))
                            if (!changed.Contains(c))
                                changed.Add(c);
                    foreach (var src in changed.OfType<ConnShape>().Select(c => c.srcJack).Where(j => j != null).Distinct().ToList())
                        ShapeTools.SetHubsPositions(src);
                },
                done =>
                {
                    SetSelection(roots);
                    RaiseShapesSized(new ShapesSizeEventArgs { DeepList = changed, SelList = roots, Executed = done });
                }));
        }

        /// <summary>
        /// Turns the shape by angle degrees about its pin.
        /// </summary>
        public void RotateSelected(Shape shape, int angle)
        {
            if (shape == null || angle % 360 == 0)
                return;
            var roots = new List<Shape> { shape };
            var deep = Deep(roots);
            var sel = selected.ToList();
            PushCommand(PageEdit(Strings.CmdRotate, () => Touched(roots),
                () =>
                {
                    shape.Rotate(angle);
                    RouteLoose(deep);
                },
                done =>
                {
                    SetSelection(sel);
                    RaiseShapesRotated(new ShapesAngleEventArgs { DeepList = Touched(roots).OfType<Shape>().ToList(), SelList = sel, Angle = done ? angle : -angle, Executed = done });
                }));
        }

        #region alignment
        public bool SetAlignmentCanExecute(Alignment alignment) => selected.Count > 1;

        /// <summary>
        /// Lines the selected shapes up with the first selected one.
        /// </summary>
        public void SetAlignment(Alignment alignment)
        {
            if (!SetAlignmentCanExecute(alignment))
                return;
            var roots = selected.ToList();
            var deep = Deep(roots);
            Rect reference = roots[0].PageBound;
            PushCommand(PageEdit(Strings.CmdAlign, () => Touched(roots),
                () =>
                {
                    foreach (var s in roots.Skip(1))
                    {
                        Rect b = s.PageBound;
                        double dx = 0, dy = 0;
                        switch (alignment)
                        {
                            case Alignment.Left: dx = reference.X - b.X; break;
                            case Alignment.Right: dx = reference.Right - b.Right; break;
                            case Alignment.HorizCenter: dx = reference.X + reference.Width / 2 - (b.X + b.Width / 2); break;
                            case Alignment.Top: dy = reference.Y - b.Y; break;
                            case Alignment.Bottom: dy = reference.Bottom - b.Bottom; break;
                            case Alignment.VertCenter: dy = reference.Y + reference.Height / 2 - (b.Y + b.Height / 2); break;
                        }
                        if (dx != 0 || dy != 0)
                            Shape.MoveShapes(new[] { s }, dx, dy);
                    }
                    RouteLoose(deep);
                },
                done =>
                {
                    SetSelection(roots);
                    RaiseShapesAligned(new ShapesEventArgs { Shapes = roots, Deeps = deep, ByOne = true, Executed = done });
                }));
        }
        #endregion

        #region z-order
        public bool SetOrderCanExecute(ZOrder order)
        {
            var page = activePage;
            var sel = selected;
            if (sel.Count == 0 || page == null)
                return false;
            try
            {
                return page.CanOrder(sel, order);
            }
            catch (Exception)
            {
                // The toolbar asks from a timer thread; the page may be changing meanwhile.
                return false;
            }
        }

        /// <summary>
        /// Moves the selected shapes (each with its attached shapes and group members, which keep
        /// their order) up or down the z-order of the page.
        /// </summary>
        public void SetOrder(ZOrder order)
        {
            if (!SetOrderCanExecute(order))
                return;
            var page = activePage;
            var roots = selected.ToList();
            PushCommand(PageEdit(Strings.CmdChangeOrder, () => new object[] { page.Shapes },
                () => page.SetOrder(roots, order),
                done =>
                {
                    SetSelection(roots);
                    RaiseShapeOrdered(new ShapeEventArgs { Shape = roots[0], Executed = done, PrevSelected = roots });
                }));
        }
        #endregion
    }
}
