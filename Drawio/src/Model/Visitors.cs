/*
 * Declares the double-dispatch contracts for the drawing model: a visitor with one Visit overload
 * per shape or widget type, and a factory with one CreateUIElement overload per type. The shapes'
 * Apply and CreateUIElement overrides pass this, so the compiler picks the overload for the
 * concrete type. DebugInfo holds a shape's debug-mode display values. The delegates let callers
 * supply text measuring, shape positioning and stencil creation from drag data.
 */
using Drawio.Shapes;
using Drawio.Widgets;

namespace Drawio
{
    /// <summary>
    /// One Visit per shape type; Shape.Apply calls the one for its own type.
    /// </summary>
    public interface IShapeVisitor
    {
        /// <summary>
        /// The params list reaches the chosen overload as the same array Apply received, so callers
        /// can pass extra arguments through to a visitor.
        /// </summary>
        void Visit(ArcShape shape, params object[] list);
        void Visit(ConnShape shape, params object[] list);
        void Visit(ElliShape shape, params object[] list);
        void Visit(GridShape shape, params object[] list);
        void Visit(GroupShape shape, params object[] list);
        void Visit(HubShape shape, params object[] list);
        void Visit(ImageShape shape, params object[] list);
        void Visit(InvShape shape, params object[] list);
        void Visit(JackShape shape, params object[] list);
        void Visit(LineShape shape, params object[] list);
        void Visit(RectShape shape, params object[] list);
        void Visit(TextShape shape, params object[] list);
        void Visit(JumpDstShape shape, params object[] list);
        void Visit(JumpSrcShape shape, params object[] list);
        /// <summary>
        /// ButtonWidget comes from Drawio.Widgets, so every visitor must handle this widget
        /// alongside the shapes.
        /// </summary>
        void Visit(ButtonWidget shape, params object[] list);
    }

    /// <summary>
    /// Builds the UI element of a shape (used for table cells and button contents).
    /// </summary>
    public interface IElementFactory
    {
        /// <summary>
        /// The result is typed object, so callers cast it to whatever element type their factory
        /// builds.
        /// </summary>
        object CreateUIElement(ArcShape shape);
        object CreateUIElement(ConnShape shape);
        object CreateUIElement(ElliShape shape);
        object CreateUIElement(GridShape shape);
        object CreateUIElement(GroupShape shape);
        object CreateUIElement(HubShape shape);
        object CreateUIElement(ImageShape shape);
        object CreateUIElement(InvShape shape);
        object CreateUIElement(JackShape shape);
        object CreateUIElement(LineShape shape);
        object CreateUIElement(RectShape shape);
        object CreateUIElement(TextShape shape);
        object CreateUIElement(JumpDstShape shape);
        object CreateUIElement(JumpSrcShape shape);
        object CreateUIElement(ButtonWidget shape);
    }

    /// <summary>
    /// Debug-mode state of a shape: its colouring and, for a connector, its value labels.
    /// </summary>
    public class DebugInfo
    {
        public object TVSrc { get; set; }
        public object TVDst { get; set; }
        public object SafeStroke { get; set; }
        public object SafeFill { get; set; }
        public object SafeForeground { get; set; }
        /// <summary>
        /// Like the other display members, Custom is typed object, so readers must cast it.
        /// </summary>
        public object Custom { get; set; }
        public bool IsActive { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// TextShape.Measure calls this and uses only the Width and Height of the returned Rect.
    /// </summary>
    public delegate Rect TextMeter(string text, Drawio.Media.Font font);
    public delegate _Point ActialCenterPosition(Shape shape);
    public delegate Rect ActialBoundPosition(Shape shape);
    public delegate Drawio.Stencils.Stencil StencilFromDragData(Avalonia.Input.IDataObject data);
}
