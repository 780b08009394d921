using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Drawio.Shapes;

namespace Drawio
{
    /// <summary>
    /// Provide design behavior of a tool like in point editor, resizing and rotating. 
    /// </summary>
    public abstract class Tool
    {
        /// <summary>
        /// Rotation snaps down to multiples of this many degrees; zero turns snapping off.
        /// </summary>
        public static int Multiple { get; set; } = 5; // rotation step

        protected readonly Driver driver;
        protected readonly Canvas canvas;
        protected readonly Render render;
        protected readonly Marker marker;
        protected readonly DrawingEditor editor;
        /// <summary>
        /// Added to preview width and height so that a zero-size drag still shows a one-pixel
        /// outline.
        /// </summary>
        protected const int Arranged = 1;
        public int BuildFromId;
        /// <summary>
        /// Identify the shape associated with this tool.
        /// </summary>
        public abstract Type ShapeType { get; }
        /// <summary>
        /// Identify the button in the tool box associated with this tool.
        /// </summary>
        public abstract DrawTool DrawTool { get; }

        public abstract void Draw(DrawState state, double x, double y);

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="driver">Driver near this tool.</param>
        protected Tool(Driver driver)
        {
            this.driver = driver ?? throw new ArgumentNullException(nameof(driver));
            canvas = this.driver.markCanvas;
            render = this.driver.render;
            marker = this.driver.marker;
            editor = this.driver.editor;
        }

        /// <summary>
        /// Is true if an edited shape's parameters (sizes and so on) are changing right now.
        /// </summary>
        public bool IsControlChanging { get; protected set; }

        public virtual Cursor Cursor
        {
            get
            {
                return null;
            }
        }

        public virtual void CursorOver(double x, double y)
        {
            driver.RaiseOnCursorPos($"X: {(int)x}, Y: {(int)y}");
        }

        /// <summary>
        /// Is called by a driver when selecting a tool.
        /// </summary>
        public virtual void Activate()
        {
            marker.Select(editor.Selected, null);
        }

        /// <summary>
        /// Is called by a driver when deselecting a tool.
        /// </summary>
        public virtual void Deactivate()
        {
            // Ends any operation in progress before the selection is cleared.
            Finish(0, 0);
            marker.UnselectAll();
        }

        public virtual void Build(DrawState state, double x, double y)
        {} 

        public void MarkShapeUnderCursor(double x, double y)
        {
            var sh = render.GetShapeFromPoint(x, y);
            if (sh != null && sh.Selectable) // if cursor is above a shape
            {
                // Clicking a nested shape selects its top-level root, so groups are picked as a
                // whole.
                Shape group = sh.Root; // select parents of the shape if one doesn't have parent then select the shape itself
                if (driver.IsCtrlKeyPressed)
                    editor.SelectUpdate(group);
                else 
                    editor.SelectShape(group);
            }
            else
                editor.Unselect();
        }

        public virtual bool Finish(double x, double y)
        {
            return false;
        }

        public virtual void Focus()
        {}

        public virtual EditMode GetMode(double x, double y)
        {
            return EditMode.Draw;
        }

        /// <summary>
        /// Use this method when you needn't changes in parent or childs positions.
        /// </summary>
        public virtual void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        {
            switch(state)
            {
                case DrawState.Start:
                    // Start passes zero offsets so that children only prepare; the actual
                    // displacement arrives with Resume.
                    shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, 0, 0));
                    break;
                case DrawState.Resume:
                    shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx, dy));
                    render.Move(shape, dx, dy);
                    marker.Move(shape, dx, dy);
                    break;
                case DrawState.Stop:
                    shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx, dy));
                    break;
            }
        }

        public virtual void MoveFromParent(DrawState state, Shape shape, double dx, double dy)
        {
            if(shape == null)
                throw new ArgumentNullException(nameof(shape));
            if(state == DrawState.Resume)
            {
                // Children are moved before the parent so the whole subtree shifts by the same dx,
                // dy.
                shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx,  dy));
                render.Move(shape, dx, dy);
            }
        }

        /// <summary>
        /// Is called when aggregate moves.
        /// </summary>
        public virtual void MoveFromGroup(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));

            shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx, dy));
            render.Move(shape, dx, dy);
            marker.Move(shape, dx, dy);
        }

        internal virtual void FinishSize(Shape shape, int id, double dx, double dy, double x, double y)
        {
            editor.SizeSelected(id, dx, dy);
        }
        /// <summary>
        /// Resize given shape and its childs (without changing position).
        /// </summary>
        public virtual void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y)
        {
            // The new bounds are computed on every state so that Start and Stop hand children the
            // same rectangle that Resume renders.
            var r = shape.CalculateSize(id, dx, dy, out _Point oldcenter, out _Point newcenter);
            if(state == DrawState.Start)
                shape.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
            if(state == DrawState.Resume)
            {
                shape.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
                render.Size(shape, r);
            }
            else if(state == DrawState.Stop)
                shape.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
        }
        /// <summary>
        /// Is called when a parent shape is resized; must resize own bounds with aspect preserving.
        /// </summary>
        public virtual void SizeFromParent(DrawState state, Shape shape, Rect bound, int id)
        {}

        /// <summary>
        /// Is called when aggregate resized.
        /// </summary>
        public virtual void SizeFromGroup(DrawState state, Shape shape, System.Collections.Generic.List<Rect> bounds, int id, _Point offset, Rect oldBound, _Point center, _Point org)
        {
            // Each shape sizes itself from the last bound in the list and appends its own, so the
            // list must not be empty on entry.
            var r = shape.CalculateSizeFromBound(bounds[bounds.Count - 1], id, oldBound, offset.x, offset.y);
            bounds.Add(r);
            render.SizeFromGroup(shape, bounds);
            shape.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
        }

        public virtual void Rotate(DrawState state, Shape shape, int id, double x, double y)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));

            int cx = 0;
            double cy = shape.PinHeadY;
            double sx = x - (shape.X + shape.PinX);
            double sy = y - (shape.Y + shape.PinY);
            Vector vec1 = new Vector(cx, cy);
            Vector vec2 = new Vector(sx, sy);
            // The angle between the pin-head vector (0, PinHeadY) and the cursor vector from the
            // pin, in whole degrees.
            int ang = (int)((Math.Atan2(vec2.Y, vec2.X) - Math.Atan2(vec1.Y, vec1.X)) * 180 / Math.PI);

            ang = (int)(ang - shape.Angle); // const factor to settle appropriate angle to shape rotates around pin not pin head
            // Normalises negative angles into 0..359; for example, -30 becomes 330.
            while (ang < 0)
                ang = 360 + ang;
            if (Multiple != 0)
                ang = ang - (ang % Multiple); // multiple step
            switch (state)
            {
                case DrawState.Start:
                    shape.Childs?.ForEach(c => driver.ToolFor(c).RotateFromParent(state, c, ang));
                    break;
                case DrawState.Resume:
                    shape.Childs?.ForEach(c => driver.ToolFor(c).RotateFromParent(state, c, ang));
                    render.Rotate(shape, ang);
                    break;
                case DrawState.Stop:
                    shape.Childs?.ForEach(c => driver.ToolFor(c).RotateFromParent(state, c, ang));
                    // Only Stop commits the rotation through the editor; Resume just updates the
                    // view.
                    editor.RotateSelected(shape, ang);
                    break;
            }
        }

        public virtual void RotateFromParent(DrawState state, Shape shape, int  angle)
        {
        }

        /// <summary>
        /// Is called when aggregate rotated.
        /// </summary>
        public virtual void RotateFromGroup(DrawState state, Shape shape, int angle)
        {
            if(state == DrawState.Resume)
                render.Rotate(shape, angle);
        }
    }
}
