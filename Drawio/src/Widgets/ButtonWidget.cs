/*
 * Push-button shape with padding, border and content; copying a button gives the copy its own
 * spacing objects and a copied content shape.
 */
using System;
using Drawio.Shapes;

namespace Drawio.Widgets
{
    /// <summary>
    /// Push button on a page. Padding and Thickness (the border) are Left/Top/Right/Bottom
    /// spacings; Content is the shape shown inside.
    /// </summary>
    public class ButtonWidget : Shape
    {
        public Spacing Padding { get; set; } = new Spacing();
        /// <summary>
        /// The border starts at 1 on every side, while Padding starts as a new Spacing holds it.
        /// </summary>
        public Spacing Thickness { get; set; } = new Spacing { Left = 1, Top = 1, Right = 1, Bottom = 1 };
        public Shape Content { get; set; }

        public override Shape CopyShape()
        {
            var c = (ButtonWidget)base.CopyShape();
            // New Spacing objects, so changing the copy's padding or border leaves this button's
            // values alone.
            c.Padding = new Spacing { Left = Padding.Left, Top = Padding.Top, Right = Padding.Right, Bottom = Padding.Bottom };
            c.Thickness = new Spacing { Left = Thickness.Left, Top = Thickness.Top, Right = Thickness.Right, Bottom = Thickness.Bottom };
            // A null Content stays null; otherwise the copy holds what Content.CopyShape returns,
            // not this button's own reference.
            c.Content = Content?.CopyShape();
            return c;
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
