using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Shapes;

namespace Drawio
{
    /// <summary>
    /// Helpers on connectors that the tools and the editor share.
    /// </summary>
    public static class ShapeTools
    {
        /// <summary>
        /// Puts the hub of every connector of the source jack where that connector leaves the
        /// path it shares with the others. With temp the preview routes (pts) are used and the
        /// preview position (tempx/tempy) is set.
        /// </summary>
        public static void SetHubsPositions(JackShape src, bool temp = false)
        {
            if (src?.conns == null)
                return;
            foreach (var conn in src.conns)
            {
                if (conn.Hub == null)
                    continue;
                var route = Route(conn, temp);
                if (route.Count == 0)
                    continue;
                _Point branch = route[0];
                double best = 0;
                foreach (var other in src.conns.Where(c => c != conn))
                {
                    var p = Branch(route, Route(other, temp), out double length);
                    if (p != null && length > best)
                    {
                        best = length;
                        branch = p;
                    }
                }
                if (temp)
                    conn.Hub.TempCenter = new _Point(branch);
                else
                    conn.Hub.Center = new _Point(branch);
            }
        }

        private static List<_Point> Route(ConnShape conn, bool temp)
            => (temp && conn.pts != null && conn.pts.Count > 0 ? conn.pts : conn.points) ?? new List<_Point>();

        /// <summary>
        /// The last point of a that lies on the common start of both routes, and how far along a
        /// it is.
        /// </summary>
        internal static _Point Branch(List<_Point> a, List<_Point> b, out double length)
        {
            length = 0;
            if (a.Count == 0 || b.Count == 0 || !a[0].Eq(b[0]))
                return null;
            var point = new _Point(a[0]);
            int i = 1;
            while (i < a.Count && i < b.Count && a[i].Eq(b[i]))
            {
                length += Distance(a[i - 1], a[i]);
                point = new _Point(a[i]);
                i++;
            }
            if (i < a.Count && i < b.Count)
            {
                // The next segments may still run together in the same direction for a while.
                double ax = a[i].x - point.x, ay = a[i].y - point.y, bx = b[i].x - point.x, by = b[i].y - point.y;
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                if (la > 0 && lb > 0 && Math.Abs(ax * by - ay * bx) < 1e-6 && ax * bx + ay * by > 0)
                {
                    double l = Math.Min(la, lb);
                    point = new _Point(point.x + ax / la * l, point.y + ay / la * l);
                    length += l;
                }
            }
            return point;
        }

        private static double Distance(_Point p, _Point q) => Math.Sqrt((p.x - q.x) * (p.x - q.x) + (p.y - q.y) * (p.y - q.y));
    }
}
