using Drawio;
using Drawio.Shapes;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// A shape with the page it lies on (full copy of a document).
    /// </summary>
    public class ShapePage
    {
        public Shape shape;
        public Page page;
    }

    /// <summary>
    /// An inversion mark to draw on a connector once its page is shown.
    /// </summary>
    public class DelayedGraphInversion
    {
        public Page page;
        public ConnShape conn;
        public bool value;
    }

    /// <summary>
    /// Shows why a unit cannot be created (null clears it).
    /// </summary>
    public delegate void SetHint(string hint);

    /// <summary>
    /// Preprocessing flags and quality mask of a link as the device holds them.
    /// </summary>
    public class PrepConValue
    {
        public byte PrepFlags { get; set; }
        public ushort QualityMask { get; set; }
    }
}
