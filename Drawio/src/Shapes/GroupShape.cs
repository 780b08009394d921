using System;
using System.Collections.Generic;
using System.Linq;

namespace Drawio.Shapes
{
    /// <summary>
    /// An invisible frame around its members. Members keep their own coordinates; the group's
    /// rotation turns them about the group's pin when drawn.
    /// </summary>
    public class GroupShape : Shape
    {
        public GroupShape()
        {
        }

        /// <summary>
        /// Groups the shapes: they and their attached shapes join the group, and the frame wraps
        /// them.
        /// </summary>
        public GroupShape(IEnumerable<Shape> members)
        {
            items = members.ToList();
            foreach (var m in items)
                foreach (var s in m.DeepList())
                    if (s.Group == null)
                        s.Group = this;
            UpdateBound();
        }

        public List<Shape> items = new List<Shape>();

        /// <summary>
        /// Frame wrapping the members after their own rotation; the pin goes to its middle.
        /// </summary>
        public void UpdateBound()
        {
            var r = Rect.NullRect;
            items.ForEach(i => r = Rect.Union(r, i.RotatedBound));
            if (r.IsNull)
                return;
            X = r.X;
            Y = r.Y;
            Width = r.Width;
            Height = r.Height;
            PinX = Width / 2;
            PinY = Height / 2;
        }

        public override void Move(double dx, double dy)
        {
            base.Move(dx, dy);
            items.ForEach(i => i.Move(dx, dy));
        }

        internal override void CollectDeep(List<Shape> list)
        {
            if (list.Contains(this))
                return;
            base.CollectDeep(list);
            items.ForEach(i => i.CollectDeep(list));
        }

        /// <summary>
        /// A group is hit where one of its members is.
        /// </summary>
        protected override bool HitLocal(_Point p, double tolerance)
        {
            var onPage = ToPage(p);
            return items.Any(i => i.HitTest(onPage.x, onPage.y, tolerance));
        }

        /// <summary>
        /// New frame for a handle drag, as Shape.CalculateSize; offset is the shift of the
        /// top-left corner, center the new pin on the page and org the old top-left.
        /// </summary>
        public Rect CalculateSizeGroup(int id, double dx, double dy, out _Point offset, out _Point center, out _Point org)
        {
            var r = CalculateSize(id, dx, dy, out _, out center);
            org = new _Point(X, Y);
            offset = new _Point(r.X - X, r.Y - Y);
            return r;
        }

        /// <summary>
        /// Scales the members (nested groups included) from the old frame to r.
        /// </summary>
        public override void SetBound(Rect r)
        {
            var old = Bound;
            foreach (var i in items)
                i.SetBound(i.CalculateSizeFromBound(r, -1, old, r.X - old.X, r.Y - old.Y, true));
            base.SetBound(r);
        }

        /// <summary>
        /// Dissolves the group: every member takes the group's rotation into its own position and
        /// angle, so nothing moves on the page. Returns the former members.
        /// </summary>
        public List<Shape> Ungroup()
        {
            var inside = DeepList().Where(s => s != this).ToList();
            foreach (var s in inside.Where(s => s.Group == this).ToList())
            {
                if (Angle != 0)
                {
                    var pin = s.Pin;
                    var np = RotatePoint(pin, Pin, Angle);
                    double dx = np.x - pin.x, dy = np.y - pin.y;
                    s.Translate(dx, dy);
                    // Members of a nested group turn about its pin, so they shift with it.
                    inside.Where(x => x != s && IsInside(x, s)).ToList().ForEach(x => x.Translate(dx, dy));
                    s.Rotate(Angle);
                }
                s.Group = null;
            }
            var members = items.ToList();
            items.Clear();
            return members;
        }

        private static bool IsInside(Shape s, Shape group)
        {
            for (var g = s.Group; g != null; g = g.Group)
                if (g == group)
                    return true;
            return false;
        }

        public override Shape CopyShape()
        {
            var c = (GroupShape)base.CopyShape();
            c.items = new List<Shape>();
            return c;
        }

        public override void CopyLinks(Shape copy, Func<Shape, Shape> map)
        {
            base.CopyLinks(copy, map);
            ((GroupShape)copy).items = items.Select(map).Where(i => i != null).ToList();
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
