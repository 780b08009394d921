using System;

namespace Drawio.Shapes
{
    public partial class ConnShape
    {
        /// <summary>
        /// The point of the route nearest to (x, y), when (x, y) lies on the connector (within 3
        /// pixels): where a new connector of the same source may branch off. Null otherwise.
        /// </summary>
        public TargetConnector FindPosition(double x, double y)
        {
            int seg = SegmentAt(x, y);
            if (seg < 0)
                return null;
            _Point a = points[seg], b = points[seg + 1];
            double dx = b.x - a.x, dy = b.y - a.y, len = dx * dx + dy * dy;
            double t = len == 0 ? 0 : Math.Clamp(((x - a.x) * dx + (y - a.y) * dy) / len, 0, 1);
            return new TargetConnector { Conn = this, X = a.x + t * dx, Y = a.y + t * dy };
        }
    }
}
