using Drawio;
using Drawio.Shapes;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Pen rules of a logic diagram: a jack keeps the colour the editor gives it.
    /// </summary>
    public class PenPolicyLogic : PenPolicy
    {
        public override bool ColoredShapes(Shape shape) => base.ColoredShapes(shape) && !(shape is JackShape);
    }

    /// <summary>
    /// Font rules of a logic diagram (those of the drawing editor).
    /// </summary>
    public class FontPolicyLogic : FontPolicy
    {
    }

    /// <summary>
    /// Shape rules of a logic diagram: a block bound to data and a jump keep their orientation, so
    /// their jacks stay where the links expect them.
    /// </summary>
    public class ShapePolicyLogic : ShapePolicy
    {
        public override bool RoateShapes(Shape shape) => base.RoateShapes(shape) && shape.Data == null && !(shape is JumpShape);
    }
}
