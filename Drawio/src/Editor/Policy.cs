using Drawio.Shapes;

namespace Drawio
{
    /// <summary>
    /// Which shapes take a pen colour, thickness and dash. An application replaces it with its
    /// own rules (Policy.Pen).
    /// </summary>
    public class PenPolicy
    {
        public virtual bool ColoredShapes(Shape shape) => !(shape is GroupShape) && !(shape is TextShape);

        public virtual bool ThicknessedShapes(Shape shape) => !(shape is GroupShape) && !(shape is TextShape) && !(shape is JackShape);

        public virtual bool StyledShapes(Shape shape) => !(shape is GroupShape) && !(shape is TextShape) && !(shape is JackShape);
    }

    /// <summary>
    /// Which shapes take a font.
    /// </summary>
    public class FontPolicy
    {
        public virtual bool FontedShapes(Shape shape) => shape is TextShape;
    }

    /// <summary>
    /// How shapes may be transformed.
    /// </summary>
    public class ShapePolicy
    {
        /// <summary>
        /// The shape shows a rotation handle.
        /// </summary>
        public virtual bool RoateShapes(Shape shape) => !(shape is JackShape) && !(shape is ConnShape) && !(shape is HubShape);

        /// <summary>
        /// A group inside a resized group is scaled with it.
        /// </summary>
        public virtual bool IsScaleGroupInGroup => true;
    }

    /// <summary>
    /// The rules in force for every editor of the process.
    /// </summary>
    public static class Policy
    {
        public static PenPolicy Pen { get; set; } = new PenPolicy();

        public static FontPolicy Font { get; set; } = new FontPolicy();

        public static ShapePolicy Shape { get; set; } = new ShapePolicy();
    }
}
