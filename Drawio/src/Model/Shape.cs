using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Media;
using Drawio.Shapes;
using Newtonsoft.Json;

namespace Drawio
{
    /// <summary>
    /// Root of every shape. X/Y/Width/Height is the shape's frame before any rotation. Angle
    /// (degrees, clockwise) turns the frame about the pin (PinX/PinY, relative to X/Y); each
    /// enclosing group then turns it about the group's own pin, from the innermost group out, as
    /// the renderer draws it. Coordinates are page pixels, Y down.
    /// </summary>
    public abstract class Shape
    {
        /// <summary>
        /// Distance of the rotation handle above the top edge.
        /// </summary>
        public const double PinHeadOffset = 20;

        protected Shape()
        {
        }

        /// <summary>
        /// A shape of this frame, the pin in its middle.
        /// </summary>
        protected Shape(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            PinX = width / 2;
            PinY = height / 2;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double PinX { get; set; }
        public double PinY { get; set; }
        public double Angle { get; set; }

        [JsonIgnore] public double PinHeadX => PinX;
        [JsonIgnore] public double PinHeadY => -PinHeadOffset;

        public Fill Fill { get; set; } = new Fill(Colors.White);
        public Pen Pen { get; set; } = new Pen();
        public bool Selectable { get; set; } = true;

        /// <summary>
        /// Application data bound to the shape (a tag, a link...). Copies share it by reference.
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// The shape this one is attached to (jack of a block, label of a jack), or null.
        /// </summary>
        public Shape Parent { get; set; }

        /// <summary>
        /// Attached shapes; null when there are none.
        /// </summary>
        public List<Shape> Childs { get; set; }

        public GroupShape Group { get; set; }

        /// <summary>
        /// Table whose cell holds this shape, or null.
        /// </summary>
        public GridShape Grid { get; set; }

        public Page Owner { get; set; }

        /// <summary>
        /// Z-index kept by a command to put the shape back on undo.
        /// </summary>
        public int SavedIndex { get; set; }

        [JsonIgnore] public Shape Root => Group == null ? this : Group.Root;

        /// <summary>
        /// Current z-index in the owner page, or -1.
        /// </summary>
        [JsonIgnore] public int _index => Owner?.Shapes.IndexOf(this) ?? -1;

        [JsonIgnore] public object Visual { get; set; }
        [JsonIgnore] public DebugInfo DebugInfo { get; set; }

        /// <summary>
        /// The copy made of this shape by the last deep copy; cleared by Drawing.ClearFromClone.
        /// </summary>
        [JsonIgnore] public Shape Clone { get; set; }

        public abstract void Apply(IShapeVisitor visitor, params object[] list);
        public abstract object CreateUIElement(IElementFactory factory);

        #region Geometry

        /// <summary>
        /// The frame before rotation.
        /// </summary>
        [JsonIgnore] public virtual Rect Bound => new Rect(X, Y, Width, Height);

        [JsonIgnore] public _Point Pin => new _Point(X + PinX, Y + PinY);

        /// <summary>
        /// Points whose hull is the shape (the frame corners, or a line's points).
        /// </summary>
        protected virtual IEnumerable<_Point> Outline()
        {
            var b = Bound;
            yield return new _Point(b.X, b.Y);
            yield return new _Point(b.Right, b.Y);
            yield return new _Point(b.Right, b.Bottom);
            yield return new _Point(b.X, b.Bottom);
        }

        /// <summary>
        /// Bound after the shape's own rotation, in the frame of its group.
        /// </summary>
        [JsonIgnore] public Rect RotatedBound => BoundOf(Outline().Select(p => RotateOwn(p)));

        /// <summary>
        /// Bound on the page after the shape's own rotation and that of every enclosing group.
        /// </summary>
        [JsonIgnore] public Rect PageBound => BoundOf(Outline().Select(p => ToPage(p)));

        /// <summary>
        /// Turns the point (clockwise, degrees, Y down) about center.
        /// </summary>
        public static _Point RotatePoint(_Point p, _Point center, double angle)
        {
            if (angle == 0)
                return new _Point(p);
            double a = angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            double dx = p.x - center.x, dy = p.y - center.y;
            return new _Point(center.x + dx * cos - dy * sin, center.y + dx * sin + dy * cos);
        }

        private _Point RotateOwn(_Point p) => RotatePoint(p, Pin, Angle);

        /// <summary>
        /// Where a point of the unrotated shape is shown on the page.
        /// </summary>
        public _Point ToPage(_Point p)
        {
            p = RotateOwn(p);
            for (var g = Group; g != null; g = g.Group)
                p = RotatePoint(p, g.Pin, g.Angle);
            return p;
        }

        /// <summary>
        /// The inverse of ToPage: a page point in the shape's unrotated frame.
        /// </summary>
        public _Point FromPage(_Point p)
        {
            var chain = new List<GroupShape>();
            for (var g = Group; g != null; g = g.Group)
                chain.Add(g);
            for (int i = chain.Count - 1; i >= 0; i--)
                p = RotatePoint(p, chain[i].Pin, -chain[i].Angle);
            return RotatePoint(p, Pin, -Angle);
        }

        public static Rect BoundOf(IEnumerable<_Point> points)
        {
            double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
            foreach (var p in points)
            {
                l = Math.Min(l, p.x);
                t = Math.Min(t, p.y);
                r = Math.Max(r, p.x);
                b = Math.Max(b, p.y);
            }
            return l == double.MaxValue ? Rect.NullRect : new Rect(l, t, r - l, b - t);
        }

        /// <summary>
        /// Sets X/Y/Width/Height to the extent of the points (none: left as it is), the pin in its middle.
        /// </summary>
        protected void FrameTo(List<_Point> points)
        {
            if (points == null || points.Count == 0)
                return;
            var b = BoundOf(points);
            X = b.X;
            Y = b.Y;
            Width = b.Width;
            Height = b.Height;
            PinX = Width / 2;
            PinY = Height / 2;
        }

        /// <summary>
        /// True when the page point lies on the shape, within tolerance pixels.
        /// </summary>
        public bool HitTest(double x, double y, double tolerance = 3)
            => HitLocal(FromPage(new _Point(x, y)), tolerance);

        /// <summary>
        /// Hit test of a point given in the unrotated frame.
        /// </summary>
        protected virtual bool HitLocal(_Point p, double tolerance)
        {
            var b = Bound;
            return p.x >= b.X - tolerance && p.x <= b.Right + tolerance && p.y >= b.Y - tolerance && p.y <= b.Bottom + tolerance;
        }

        protected static double SegmentDistance(_Point p, _Point a, _Point b)
        {
            double dx = b.x - a.x, dy = b.y - a.y, len = dx * dx + dy * dy;
            double t = len == 0 ? 0 : Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / len, 0, 1);
            double px = a.x + t * dx - p.x, py = a.y + t * dy - p.y;
            return Math.Sqrt(px * px + py * py);
        }

        #endregion

        #region Move

        /// <summary>
        /// Moves the shape with its attached shapes (and, for a group, its members).
        /// </summary>
        public virtual void Move(double dx, double dy)
        {
            Translate(dx, dy);
            Childs?.ForEach(c => c.Move(dx, dy));
        }

        /// <summary>
        /// The shape, its members and attached shapes, at every depth, each once.
        /// </summary>
        public List<Shape> DeepList()
        {
            var list = new List<Shape>();
            CollectDeep(list);
            return list;
        }

        internal virtual void CollectDeep(List<Shape> list)
        {
            if (list.Contains(this))
                return;
            list.Add(this);
            Childs?.ForEach(c => c.CollectDeep(list));
        }

        /// <summary>
        /// Moves the given shapes as one selection and returns every shape changed. A connector
        /// whose both jacks move is shifted with them; one with a single moving jack is routed
        /// again.
        /// </summary>
        public static List<Shape> MoveShapes(IEnumerable<Shape> shapes, double dx, double dy)
        {
            var deep = new List<Shape>();
            foreach (var s in shapes)
                s.CollectDeep(deep);
            var moved = deep.Where(s => !(s is ConnShape)).ToList();
            var conns = deep.OfType<ConnShape>().ToList();
            foreach (var jack in moved.OfType<JackShape>())
                jack.conns?.ForEach(c => { if (!conns.Contains(c)) conns.Add(c); });
            moved.ForEach(s => s.Translate(dx, dy));
            foreach (var c in conns)
            {
                bool src = c.srcJack == null || moved.Contains(c.srcJack);
                bool dst = c.dstJack == null || moved.Contains(c.dstJack);
                bool outside = !deep.Contains(c);
                if (src && dst)
                {
                    c.Translate(dx, dy);
                    if (outside)
                    {
                        c.Hub?.Translate(dx, dy);
                        c.inversion?.Translate(dx, dy);
                    }
                }
                else
                    c.Route();
                if (outside)
                    deep.Add(c);
            }
            return deep;
        }

        /// <summary>
        /// Lets a shape with extra coordinates (line points) follow a move of X/Y.
        /// </summary>
        protected virtual void OnMoved(double dx, double dy)
        {
        }

        /// <summary>
        /// Offset that moves the shape by about (dx, dy) and puts its top-left on the grid.
        /// </summary>
        public _Point SnapToGrid(double dx, double dy, int gridStep)
        {
            if (gridStep <= 1)
                return new _Point(dx, dy);
            double nx = Math.Round((X + dx) / gridStep) * gridStep;
            double ny = Math.Round((Y + dy) / gridStep) * gridStep;
            return new _Point(nx - X, ny - Y);
        }

        /// <summary>
        /// How far the handle point id (the top-left for a move) lies past the last grid line.
        /// </summary>
        public virtual _Point GetSizePort(int anchorId, int gridStep)
        {
            var p = anchorId >= 0 && anchorId <= 7 ? AnchorPoint(anchorId, Bound) : new _Point(X, Y);
            return new _Point(Mod(p.x, gridStep), Mod(p.y, gridStep));
        }

        protected static double Mod(double v, int step)
        {
            if (step <= 1)
                return 0;
            double m = v % step;
            return m < 0 ? m + step : m;
        }

        /// <summary>
        /// Handle points of a frame: 0 top-left, then clockwise to 7 (left middle).
        /// </summary>
        public static _Point AnchorPoint(int id, Rect r)
        {
            switch (id)
            {
                case 0: return new _Point(r.X, r.Y);
                case 1: return new _Point(r.X + r.Width / 2, r.Y);
                case 2: return new _Point(r.Right, r.Y);
                case 3: return new _Point(r.Right, r.Y + r.Height / 2);
                case 4: return new _Point(r.Right, r.Bottom);
                case 5: return new _Point(r.X + r.Width / 2, r.Bottom);
                case 6: return new _Point(r.X, r.Bottom);
                case 7: return new _Point(r.X, r.Y + r.Height / 2);
                default: return new _Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            }
        }

        /// <summary>
        /// Whether a drag from handle anchorId may extend the shape (lines only).
        /// </summary>
        public virtual bool CanBuild(int anchorId) => false;

        #endregion

        #region Size

        /// <summary>
        /// Smallest side a resize leaves.
        /// </summary>
        public const double MinSize = 1;

        /// <summary>
        /// New frame when handle id is dragged by (dx, dy) in the shape's own axes. For a rotated
        /// shape the frame is shifted so that the opposite handle stays where it is on the page.
        /// oldCenter and newCenter are the pin on the page before and after.
        /// </summary>
        public virtual Rect CalculateSize(int id, double dx, double dy, out _Point oldCenter, out _Point newCenter)
        {
            double l = X, t = Y, r = X + Width, b = Y + Height;
            if (id == 0 || id == 6 || id == 7) l = Math.Min(l + dx, r - MinSize);
            if (id == 2 || id == 3 || id == 4) r = Math.Max(r + dx, l + MinSize);
            if (id == 0 || id == 1 || id == 2) t = Math.Min(t + dy, b - MinSize);
            if (id == 4 || id == 5 || id == 6) b = Math.Max(b + dy, t + MinSize);
            var nr = new Rect(l, t, r - l, b - t);
            oldCenter = ToPage(new _Point(X + PinX, Y + PinY));
            if (Angle == 0)
            {
                newCenter = ToPage(new _Point(nr.X + PinX + (nr.Width - Width) / 2, nr.Y + PinY + (nr.Height - Height) / 2));
                return nr;
            }
            // The handle opposite to id keeps its place on the page.
            int fixedId = id >= 0 && id <= 7 ? (id + 4) % 8 : 8;
            var before = ToPage(AnchorPoint(fixedId, Bound));
            var pin = new _Point(nr.X + PinX + (nr.Width - Width) / 2, nr.Y + PinY + (nr.Height - Height) / 2);
            var after = RotatePoint(AnchorPoint(fixedId, nr), pin, Angle);
            for (var g = Group; g != null; g = g.Group)
                after = RotatePoint(after, g.Pin, g.Angle);
            var shift = UnrotateVector(before.x - after.x, before.y - after.y);
            nr.X += shift.x;
            nr.Y += shift.y;
            pin.x += shift.x;
            pin.y += shift.y;
            newCenter = new _Point(pin);
            for (var g = Group; g != null; g = g.Group)
                newCenter = RotatePoint(newCenter, g.Pin, g.Angle);
            return nr;
        }

        /// <summary>
        /// A page vector in the frame the shape's X/Y live in (undoing the groups' rotations).
        /// </summary>
        private _Point UnrotateVector(double vx, double vy)
        {
            var v = new _Point(vx, vy);
            var zero = new _Point(0, 0);
            for (var g = Group; g != null; g = g.Group)
                v = RotatePoint(v, zero, -g.Angle);
            return v;
        }

        /// <summary>
        /// New frame of a member when its group's frame goes from oldBound to newBound. Scaled,
        /// the member keeps its relative place and size; unscaled, it only shifts by (offX, offY).
        /// </summary>
        public virtual Rect CalculateSizeFromBound(Rect newBound, int id, Rect oldBound, double offX, double offY, bool scale = true)
        {
            if (!scale)
                return new Rect(X + offX, Y + offY, Width, Height);
            double sx = oldBound.Width == 0 ? 1 : newBound.Width / oldBound.Width;
            double sy = oldBound.Height == 0 ? 1 : newBound.Height / oldBound.Height;
            return new Rect(newBound.X + (X - oldBound.X) * sx, newBound.Y + (Y - oldBound.Y) * sy, Width * sx, Height * sy);
        }

        /// <summary>
        /// Frame of an attached shape when its parent takes the frame parentBound; it keeps its
        /// relative place on the parent.
        /// </summary>
        public virtual Rect GetSizeFromParent(Rect parentBound)
        {
            if (Parent == null)
                return Bound;
            var pb = Parent.Bound;
            double sx = pb.Width == 0 ? 1 : parentBound.Width / pb.Width;
            double sy = pb.Height == 0 ? 1 : parentBound.Height / pb.Height;
            return new Rect(parentBound.X + (X - pb.X) * sx, parentBound.Y + (Y - pb.Y) * sy, Width, Height);
        }

        /// <summary>
        /// Gives the shape a new frame; the pin moves by half the size change, as the renderer
        /// previews it, and attached shapes follow.
        /// </summary>
        public virtual void SetBound(Rect r)
        {
            var childBounds = Childs?.Select(c => c.GetSizeFromParent(r)).ToList();
            PinX += (r.Width - Width) / 2;
            PinY += (r.Height - Height) / 2;
            X = r.X;
            Y = r.Y;
            Width = r.Width;
            Height = r.Height;
            for (int i = 0; childBounds != null && i < childBounds.Count; i++)
                Childs[i].SetBound(childBounds[i]);
        }

        /// <summary>
        /// Drags handle id by (dx, dy) in the shape's own axes and applies the result, members
        /// and attached shapes included. Returns every shape changed.
        /// </summary>
        public virtual List<Shape> Resize(int id, double dx, double dy)
        {
            var r = CalculateSize(id, dx, dy, out _, out _);
            SetBound(r);
            var list = DeepList();
            RouteConnectors(list);
            return list;
        }

        /// <summary>
        /// Routes again every connector of the jacks in list; adds them to it.
        /// </summary>
        protected static void RouteConnectors(List<Shape> list)
        {
            foreach (var jack in list.OfType<JackShape>().ToList())
                jack.conns?.ForEach(c => { c.Route(); if (!list.Contains(c)) list.Add(c); });
        }

        #endregion

        #region Rotate

        /// <summary>
        /// Turns the shape by angle degrees about its pin (a group turns its members with it).
        /// </summary>
        public void Rotate(double angle)
        {
            Angle = NormalizeAngle(Angle + angle);
        }

        public static double NormalizeAngle(double a)
        {
            a %= 360;
            return a < 0 ? a + 360 : a;
        }

        #endregion

        #region Children

        public void AddChild(Shape child)
        {
            Childs ??= new List<Shape>();
            Childs.Add(child);
            child.Parent = this;
        }

        /// <summary>
        /// Detaches the child; Childs becomes null when the last one goes.
        /// </summary>
        public void RemoveChild(Shape child)
        {
            if (Childs == null)
                return;
            Childs.Remove(child);
            if (child.Parent == this)
                child.Parent = null;
            if (Childs.Count == 0)
                Childs = null;
        }

        #endregion

        #region Copy

        /// <summary>
        /// A copy of the shape's own state, Data shared by reference. Links to other shapes are
        /// set by CopyLinks once every shape of the set has its copy.
        /// </summary>
        public virtual Shape CopyShape()
        {
            var c = (Shape)MemberwiseClone();
            c.Fill = Fill?.Clone();
            c.Pen = Pen?.Clone();
            c.Visual = null;
            c.DebugInfo = null;
            c.Clone = null;
            c.Owner = null;
            c.Parent = null;
            c.Group = null;
            c.Grid = null;
            c.Childs = null;
            return c;
        }

        /// <summary>
        /// Points the copy's links at the copies of the linked shapes; map gives null for a shape
        /// outside the copied set, and such a link is dropped.
        /// </summary>
        public virtual void CopyLinks(Shape copy, Func<Shape, Shape> map)
        {
            copy.Parent = Parent == null ? null : map(Parent);
            copy.Group = Group == null ? null : map(Group) as GroupShape;
            copy.Grid = Grid == null ? null : map(Grid) as GridShape;
            if (Childs != null)
            {
                var list = Childs.Select(map).Where(c => c != null).ToList();
                copy.Childs = list.Count > 0 ? list : null;
            }
        }

        /// <summary>
        /// Moves X/Y and the shape's own extra coordinates, without attached shapes.
        /// </summary>
        public void Translate(double dx, double dy)
        {
            X += dx;
            Y += dy;
            OnMoved(dx, dy);
        }

        #endregion
    }
}
