using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Shapes;

namespace Drawio
{
    public partial class DrawingEditor
    {
        /// <summary>
        /// Selects only this shape.
        /// </summary>
        public void SelectShape(Shape shape)
        {
            if (shape == null)
            {
                Unselect();
                return;
            }
            ActivePage = shape.Root.Owner;
            selected = new List<Shape> { shape };
            RaiseSelected(true);
        }

        /// <summary>
        /// Ctrl-click: adds the shape to the selection, or takes it out when it is in.
        /// </summary>
        public void SelectUpdate(Shape shape)
        {
            if (shape == null)
                return;
            // A new list each time: the toolbar checks read the selection from another thread.
            var list = selected.ToList();
            if (!list.Remove(shape))
                list.Add(shape);
            selected = list;
            RaiseSelected(true);
        }

        /// <summary>
        /// Selects these shapes, in this order.
        /// </summary>
        public void SelectShapes(Shape[] shapes)
        {
            selected = (shapes ?? Array.Empty<Shape>()).Where(s => s != null).Distinct().ToList();
            RaiseSelected(true);
        }

        /// <summary>
        /// Rubber band: selects the top-level shapes of the active page whose bound lies wholly
        /// inside the rectangle.
        /// </summary>
        public void SelectShapes(Rect rect)
        {
            selected = activePage?.ShapesInside(rect) ?? new List<Shape>();
            RaiseSelected(false);
        }

        public void SelectAll()
        {
            selected = TopShapes(activePage).ToList();
            RaiseSelected(false);
        }

        public void Unselect()
        {
            selected = new List<Shape>();
            RaiseSelected(false);
        }

        /// <summary>
        /// Alignment works on two or more selected shapes; the first one is the reference.
        /// </summary>
        public bool CanSelectedAligments() => selected.Count > 1;

        /// <summary>
        /// The shapes of a page that can be selected on their own: not part of a group, not
        /// attached to another shape, not hubs.
        /// </summary>
        protected static IEnumerable<Shape> TopShapes(Page page)
            => page == null ? Enumerable.Empty<Shape>() : page.Shapes.Where(s => s.Group == null && s.Parent == null && !(s is HubShape) && !(s is InvShape) && s.Selectable);
    }
}
