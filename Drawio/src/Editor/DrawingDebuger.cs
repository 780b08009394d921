using System;

namespace Drawio
{
    /// <summary>
    /// Base of a debugger that shows live values on the pages of a drawing. The Drawbox
    /// (DebugDriver) follows its events: page changes, shapes whose debug state changed, and the
    /// shape selected by the user.
    /// </summary>
    public class DrawingDebuger
    {
        private Shape selectedShape;

        protected DrawingDebuger()
        {
        }

        protected DrawingDebuger(Drawing drawing)
        {
            Drawing = drawing ?? throw new ArgumentNullException(nameof(drawing));
        }

        public Drawing Drawing { get; protected set; }

        /// <summary>
        /// The shape picked by the user while debugging; a change raises OnSelectedShapeChanged.
        /// </summary>
        public virtual Shape SelectedShape
        {
            get => selectedShape;
            set
            {
                if (selectedShape == value)
                    return;
                selectedShape = value;
                OnSelectedShapeChanged?.Invoke(this, value);
            }
        }

        public event EventHandler<Page> OnActivePageChanging;
        public event EventHandler<Page> OnActivePageChanged;
        public event EventHandler<Shape> OnDebugShapeChanged;
        public event EventHandler<Shape> OnSelectedShapeChanged;

        protected void RaiseActivePageChanging(Page page) => OnActivePageChanging?.Invoke(this, page);

        protected void RaiseActivePageChanged(Page page) => OnActivePageChanged?.Invoke(this, page);

        /// <summary>
        /// The debug state (DebugInfo) of the shape changed and must be drawn again.
        /// </summary>
        protected void RaiseDebugShapeChanged(Shape shape) => OnDebugShapeChanged?.Invoke(this, shape);

        protected void RaiseSelectedShapeChanged(Shape shape) => OnSelectedShapeChanged?.Invoke(this, shape);
    }
}
