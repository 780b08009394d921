using Avalonia.Collections;
using Drawio.Media;

namespace Drawio
{
    /// <summary>
    /// A line thickness offered by the pen picker.
    /// </summary>
    public class ThickView
    {
        public int Thick { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A dash style offered by the pen picker; DashArray null is a solid line.
    /// </summary>
    public class StyleView
    {
        public string Title { get; set; }
        public AvaloniaList<double> DashArray { get; set; }
        public LineType LineType { get; set; }
    }

    /// <summary>
    /// Where a new connector joins an existing one: the connector and the point on it.
    /// </summary>
    public class TargetConnector
    {
        public Drawio.Shapes.ConnShape Conn { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}
