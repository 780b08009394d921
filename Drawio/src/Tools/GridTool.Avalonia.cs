using System;
using Avalonia.Input;
using Drawio.Shapes;

namespace Drawio.Tools
{
    /// <summary>
    /// Sealed class GridTool used for create a new table.
    /// </summary>
    internal sealed class GridTool : Tool
    {
        /// <summary>
        /// Constructor of GridTool.
        /// </summary>
        /// <param name="driver">Driver</param>
        public GridTool(Driver driver) : base(driver)
        {
        }

        public override Cursor Cursor { get { return Resource.CrGrid; } }
        public override Type ShapeType
        {
            get
            {
                return typeof(GridShape);
            }
        }
        public override DrawTool DrawTool
        {
            get
            {
                return DrawTool.Grid;
            }
        }

        /// <summary>
        /// Tables are not drawn by dragging; this tool only provides the cursor, shape type and
        /// toolbox button.
        /// </summary>
        public override void Draw(DrawState state, double x, double y)
        {
        }
    }
}
