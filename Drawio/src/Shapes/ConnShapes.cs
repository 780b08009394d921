using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Drawio.Shapes
{
    public enum JackSide
    {
        Left,
        Right,
        Center,
        Bottom
    }

    /// <summary>
    /// Connection point of a shape: a horizontal stub from (X, Y) to (X + Width, Y). A left jack
    /// is joined at its outer (left) end, the others at the right end.
    /// </summary>
    public class JackShape : Shape
    {
        public JackShape()
        {
            Height = 6;
        }

        public JackShape(JackSide side, double x, double y, double size) : this()
        {
            this.side = side;
            X = x;
            Y = y;
            Width = size;
            PinX = size / 2;
        }

        public JackSide side;

        public List<ConnShape> conns = new List<ConnShape>();

        [JsonIgnore] public List<ConnShape> Conns => conns;

        /// <summary>
        /// Branch marks of the connectors that leave this jack.
        /// </summary>
        public List<HubShape> hubs = new List<HubShape>();

        /// <summary>
        /// Stub length.
        /// </summary>
        [JsonIgnore] public double size => Width;

        /// <summary>
        /// Where connectors join the jack, on the page.
        /// </summary>
        public _Point GetConnectionPoint()
            => ToPage(side == JackSide.Left ? new _Point(X, Y) : new _Point(X + Width, Y));

        public void AddConnector(ConnShape conn)
        {
            conns ??= new List<ConnShape>();
            if (!conns.Contains(conn))
                conns.Add(conn);
        }

        public void RemoveConnector(ConnShape conn) => conns?.Remove(conn);

        public void AddHub(HubShape hub)
        {
            hubs ??= new List<HubShape>();
            if (!hubs.Contains(hub))
                hubs.Add(hub);
        }

        public void RemoveHub(HubShape hub) => hubs?.Remove(hub);

        protected override IEnumerable<_Point> Outline()
        {
            yield return new _Point(X, Y);
            yield return new _Point(X + Width, Y);
        }

        protected override bool HitLocal(_Point p, double tolerance)
        {
            double l = side == JackSide.Left ? X - Width : X;
            return p.x >= l - tolerance && p.x <= l + Width * 2 + tolerance
                && Math.Abs(p.y - Y) <= Height / 2 + tolerance;
        }

        /// <summary>
        /// A jack stays on its side of the parent: its distance to that edge is kept and its
        /// place along the edge is scaled.
        /// </summary>
        public override Rect GetSizeFromParent(Rect parentBound)
        {
            if (Parent == null)
                return Bound;
            var pb = Parent.Bound;
            double sx = pb.Width == 0 ? 1 : parentBound.Width / pb.Width;
            double sy = pb.Height == 0 ? 1 : parentBound.Height / pb.Height;
            switch (side)
            {
                case JackSide.Right:
                    return new Rect(parentBound.Right + (X - pb.Right), parentBound.Y + (Y - pb.Y) * sy, Width, Height);
                case JackSide.Bottom:
                    return new Rect(parentBound.X + (X - pb.X) * sx, parentBound.Bottom + (Y - pb.Bottom), Width, Height);
                default:
                    return new Rect(parentBound.X + (X - pb.X), parentBound.Y + (Y - pb.Y) * sy, Width, Height);
            }
        }

        public override void SetBound(Rect r)
        {
            base.SetBound(r);
            conns?.ForEach(c => c.Route());
        }

        public override Shape CopyShape()
        {
            var c = (JackShape)base.CopyShape();
            c.conns = new List<ConnShape>();
            c.hubs = new List<HubShape>();
            return c;
        }

        public override void CopyLinks(Shape copy, Func<Shape, Shape> map)
        {
            base.CopyLinks(copy, map);
            var j = (JackShape)copy;
            conns?.ForEach(c => { if (map(c) is ConnShape cc) j.conns.Add(cc); });
            hubs?.ForEach(h => { if (map(h) is HubShape hc) j.hubs.Add(hc); });
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    /// <summary>
    /// Orthogonal connector from srcJack to dstJack. points is the route in page coordinates;
    /// pts, when set, is a preview route drawn instead of it. Declared partial so that editing
    /// helpers may live beside it.
    /// </summary>
    public partial class ConnShape : Shape
    {
        /// <summary>
        /// Length of the straight piece that leaves a jack before the first turn.
        /// </summary>
        public const double Stub = 10;

        public ConnShape()
        {
        }

        public ConnShape(JackShape src, JackShape dst, ConnectorType type = ConnectorType.Connection)
        {
            srcJack = src;
            dstJack = dst;
            Type = type;
            src?.AddConnector(this);
            dst?.AddConnector(this);
            Route();
        }

        public JackShape srcJack;
        public JackShape dstJack;
        public ConnectorType Type { get; set; }
        public HubShape Hub { get; set; }
        public InvShape inversion;

        public List<_Point> points = new List<_Point>();
        [JsonIgnore] public List<_Point> pts;

        [JsonIgnore] private JackShape movingJack;

        [JsonIgnore]
        public override Rect Bound => points != null && points.Count > 0 ? BoundOf(points) : base.Bound;

        protected override IEnumerable<_Point> Outline() => points ?? new List<_Point>();

        protected override bool HitLocal(_Point p, double tolerance)
        {
            for (int i = 1; i < points.Count; i++)
                if (SegmentDistance(p, points[i - 1], points[i]) <= tolerance)
                    return true;
            return false;
        }

        /// <summary>
        /// Keeps X/Y/Width/Height equal to the extent of the route, the pin in its middle.
        /// </summary>
        public void UpdateFrame() => FrameTo(points);

        protected override void OnMoved(double dx, double dy)
        {
            points?.ForEach(p => { p.x += dx; p.y += dy; });
        }

        /// <summary>
        /// A connector's frame follows its route: with both ends it is routed again, otherwise
        /// its points are scaled into r.
        /// </summary>
        public override void SetBound(Rect r)
        {
            if (srcJack != null && dstJack != null)
            {
                Route();
                return;
            }
            var old = Bound;
            double sx = old.Width == 0 ? 1 : r.Width / old.Width;
            double sy = old.Height == 0 ? 1 : r.Height / old.Height;
            points?.ForEach(p => { p.x = r.X + (p.x - old.X) * sx; p.y = r.Y + (p.y - old.Y) * sy; });
            UpdateFrame();
        }

        /// <summary>
        /// Lays the route again from the jacks' connection points; the inversion mark goes to its end.
        /// </summary>
        public void Route()
        {
            var a = srcJack?.GetConnectionPoint();
            var b = dstJack?.GetConnectionPoint();
            if (a == null || b == null)
                return;
            points = MakeRoute(a, srcJack.side, b, dstJack.side);
            if (inversion != null)
                inversion.Center = points[points.Count - 1];
            UpdateFrame();
        }

        /// <summary>
        /// Orthogonal route: out of each jack by Stub in its direction, then a vertical piece
        /// halfway, or around through the middle height when the ends face away from each other.
        /// </summary>
        public static List<_Point> MakeRoute(_Point a, JackSide sa, _Point b, JackSide sb)
        {
            double da = sa == JackSide.Left ? -1 : 1;
            double db = sb == JackSide.Left ? -1 : 1;
            var list = new List<_Point> { new _Point(a) };
            if (a.y == b.y && (b.x - a.x) * da > 0 && (a.x - b.x) * db > 0)
            {
                list.Add(new _Point(b));
                return list;
            }
            double ax = a.x + da * Stub, bx = b.x + db * Stub;
            if (da != db && (bx - ax) * da >= 0)
            {
                double mx = (a.x + b.x) / 2;
                list.Add(new _Point(mx, a.y));
                list.Add(new _Point(mx, b.y));
            }
            else if (da == db)
            {
                double ex = da > 0 ? Math.Max(ax, bx) : Math.Min(ax, bx);
                list.Add(new _Point(ex, a.y));
                list.Add(new _Point(ex, b.y));
            }
            else
            {
                double my = (a.y + b.y) / 2;
                list.Add(new _Point(ax, a.y));
                list.Add(new _Point(ax, my));
                list.Add(new _Point(bx, my));
                list.Add(new _Point(bx, b.y));
            }
            list.Add(new _Point(b));
            TruncLines(list);
            return list;
        }

        /// <summary>
        /// Starts a preview in which jack moves; pts holds the previewed route.
        /// </summary>
        public void CalculateStart(JackShape jack)
        {
            movingJack = jack;
            pts = points.Select(p => new _Point(p)).ToList();
        }

        /// <summary>
        /// Previews the route with jack's connection point at (x, y).
        /// </summary>
        public void Calculate(JackShape jack, double x, double y)
        {
            jack ??= movingJack;
            var a = srcJack?.GetConnectionPoint();
            var b = dstJack?.GetConnectionPoint();
            if (a == null || b == null)
                return;
            if (jack == srcJack)
                a = new _Point(x, y);
            else
                b = new _Point(x, y);
            pts = MakeRoute(a, srcJack.side, b, dstJack.side);
        }

        public void CalculateStop()
        {
            movingJack = null;
            pts = null;
        }

        /// <summary>
        /// True when the preview route equals the stored one.
        /// </summary>
        public bool PointsEquals()
        {
            if (pts == null)
                return true;
            if (pts.Count != points.Count)
                return false;
            for (int i = 0; i < pts.Count; i++)
                if (!pts[i].Eq(points[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Shifts segment seg (points seg and seg+1) across its direction. An end segment first
        /// gets a new corner, so the jack end stays in place.
        /// </summary>
        public static void ModifySegment(int seg, double dx, double dy, List<_Point> pts)
        {
            if (pts == null || seg < 0 || seg + 1 >= pts.Count)
                return;
            bool vertical = pts[seg].x == pts[seg + 1].x;
            if (seg == 0)
            {
                pts.Insert(0, new _Point(pts[0]));
                seg++;
            }
            if (seg + 2 == pts.Count)
                pts.Add(new _Point(pts[pts.Count - 1]));
            if (vertical)
            {
                pts[seg].x += dx;
                pts[seg + 1].x += dx;
            }
            else
            {
                pts[seg].y += dy;
                pts[seg + 1].y += dy;
            }
        }

        /// <summary>
        /// Drops repeated points and middle points of straight runs.
        /// </summary>
        public static void TruncLines(List<_Point> pts)
        {
            if (pts == null)
                return;
            for (int i = pts.Count - 1; i > 0; i--)
                if (pts[i].Eq(pts[i - 1]))
                    pts.RemoveAt(i);
            for (int i = pts.Count - 2; i > 0; i--)
            {
                var a = pts[i - 1];
                var b = pts[i];
                var c = pts[i + 1];
                if ((a.x == b.x && b.x == c.x) || (a.y == b.y && b.y == c.y))
                    pts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Index of the segment nearest to the page point within tolerance, or -1.
        /// </summary>
        public int SegmentAt(double x, double y, double tolerance = 3)
        {
            var p = new _Point(x, y);
            for (int i = 1; i < points.Count; i++)
                if (SegmentDistance(p, points[i - 1], points[i]) <= tolerance)
                    return i - 1;
            return -1;
        }

        /// <summary>
        /// For a segment: how far its middle lies past the grid; otherwise as for any shape.
        /// </summary>
        public override _Point GetSizePort(int anchorId, int gridStep)
        {
            if (anchorId < 0 || anchorId + 1 >= points.Count)
                return base.GetSizePort(anchorId, gridStep);
            var a = points[anchorId];
            var b = points[anchorId + 1];
            return new _Point(Mod((a.x + b.x) / 2, gridStep), Mod((a.y + b.y) / 2, gridStep));
        }

        internal override void CollectDeep(List<Shape> list)
        {
            if (list.Contains(this))
                return;
            base.CollectDeep(list);
            if (Hub != null && !list.Contains(Hub))
                list.Add(Hub);
            if (inversion != null && !list.Contains(inversion))
                list.Add(inversion);
        }

        public override Shape CopyShape()
        {
            var c = (ConnShape)base.CopyShape();
            c.points = points?.Select(p => new _Point(p)).ToList();
            c.pts = null;
            c.movingJack = null;
            c.srcJack = c.dstJack = null;
            c.Hub = null;
            c.inversion = null;
            return c;
        }

        public override void CopyLinks(Shape copy, Func<Shape, Shape> map)
        {
            base.CopyLinks(copy, map);
            var c = (ConnShape)copy;
            c.srcJack = srcJack == null ? null : map(srcJack) as JackShape;
            c.dstJack = dstJack == null ? null : map(dstJack) as JackShape;
            c.Hub = Hub == null ? null : map(Hub) as HubShape;
            c.inversion = inversion == null ? null : map(inversion) as InvShape;
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
