using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Drawio.Shapes
{
    /// <summary>
    /// Polyline, or a filled polygon when closed. points are page coordinates; X/Y/Width/Height
    /// is their extent.
    /// </summary>
    public class LineShape : Shape
    {
        public LineShape()
        {
        }

        public LineShape(IEnumerable<_Point> points, bool closed = false)
        {
            this.points = points.Select(p => new _Point(p)).ToList();
            this.closed = closed;
            UpdateFrame();
        }

        public List<_Point> points = new List<_Point>();
        public bool closed;

        public void UpdateFrame() => FrameTo(points);

        public bool IsHorisontal() => points.Count == 2 && points[0].y == points[1].y;
        public bool IsVertical() => points.Count == 2 && points[0].x == points[1].x;

        public override bool CanBuild(int anchorId) => !closed && (anchorId == 0 || anchorId == points.Count - 1);

        protected override IEnumerable<_Point> Outline() => points;

        protected override bool HitLocal(_Point p, double tolerance)
        {
            int n = points.Count;
            for (int i = 1; i < n; i++)
                if (SegmentDistance(p, points[i - 1], points[i]) <= tolerance)
                    return true;
            if (!closed || n < 3)
                return false;
            if (SegmentDistance(p, points[n - 1], points[0]) <= tolerance)
                return true;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = points[i];
                var b = points[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        protected override void OnMoved(double dx, double dy)
        {
            points.ForEach(p => { p.x += dx; p.y += dy; });
        }

        /// <summary>
        /// Copy of the points with vertex id moved by (dx, dy).
        /// </summary>
        public List<_Point> CalculateChange(int id, double dx, double dy)
        {
            var list = points.Select(p => new _Point(p)).ToList();
            if (id >= 0 && id < list.Count)
            {
                list[id].x += dx;
                list[id].y += dy;
            }
            return list;
        }

        /// <summary>
        /// Frame for a handle drag, and the points scaled into it.
        /// </summary>
        public Rect CalculateSize(int id, double dx, double dy, out _Point oldCenter, out List<_Point> pts)
        {
            var r = CalculateSize(id, dx, dy, out oldCenter, out _Point _);
            pts = points.Select(p => new _Point(p)).ToList();
            PointsFromGroupBound(r, Bound, id, pts);
            return r;
        }

        /// <summary>
        /// Scales pts from oldBound to newBound; a flat side keeps its coordinate offset.
        /// </summary>
        public void PointsFromGroupBound(Rect newBound, Rect oldBound, int id, List<_Point> pts)
        {
            double sx = oldBound.Width == 0 ? 1 : newBound.Width / oldBound.Width;
            double sy = oldBound.Height == 0 ? 1 : newBound.Height / oldBound.Height;
            foreach (var p in pts)
            {
                p.x = newBound.X + (p.x - oldBound.X) * sx;
                p.y = newBound.Y + (p.y - oldBound.Y) * sy;
            }
        }

        /// <summary>
        /// A line with no height (or width) keeps it: only the other axis takes the new size.
        /// </summary>
        public override Rect CalculateSize(int id, double dx, double dy, out _Point oldCenter, out _Point newCenter)
        {
            var r = base.CalculateSize(id, dx, dy, out oldCenter, out newCenter);
            if (Height == 0)
            {
                r.Y = Y;
                r.Height = 0;
            }
            if (Width == 0)
            {
                r.X = X;
                r.Width = 0;
            }
            return r;
        }

        public override void SetBound(Rect r)
        {
            PointsFromGroupBound(r, Bound, -1, points);
            base.SetBound(r);
        }

        /// <summary>
        /// Moves vertex id to p.
        /// </summary>
        public void MovePoint(int id, _Point p)
        {
            if (id < 0 || id >= points.Count)
                return;
            points[id] = new _Point(p);
            UpdateFrame();
        }

        /// <summary>
        /// Extends the line by p at its start (fromId 0) or at its end.
        /// </summary>
        public void AddPoint(_Point p, int fromId)
        {
            if (fromId == 0)
                points.Insert(0, new _Point(p));
            else
                points.Add(new _Point(p));
            UpdateFrame();
        }

        public override Shape CopyShape()
        {
            var c = (LineShape)base.CopyShape();
            c.points = points.Select(p => new _Point(p)).ToList();
            return c;
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
