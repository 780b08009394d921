/*
 * Lets the user pick shapes on the canvas with a click or a dragged rubber-band rectangle. GetMode
 * runs on press: it selects what lies under the point and returns Move, None or Draw to say how
 * the drag goes on. When GetMode returns Draw, the Draw calls follow in the order Start, Resume,
 * Stop, and they share the press point and one preview rectangle. On Stop, a drag smaller than one
 * grid step counts as a click; a larger one selects by area.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Shapes;
using System;
using System.Collections.Generic;
using Shape = Drawio.Shape;

namespace Drawio.Tools
{
    internal sealed class SelectTool : Tool
    {
        private double startX;
        private double startY;
        /// <summary>
        /// One outline rectangle serves every drag. It is added to the canvas on Start and taken
        /// off again on Stop.
        /// </summary>
        private readonly Rectangle charact = new Rectangle()
        {
            Stroke = Brushes.Black,
            StrokeThickness = 1d
        };
        public SelectTool(Driver driver)
            : base(driver)
        { }
        public override Cursor Cursor => Resource.CrSelect;
        public override Type ShapeType => null;
        public override DrawTool DrawTool => DrawTool.Select;

        /// <summary>
        /// Connectors are handled through their root shape. They never return Move, so pressing on
        /// one only changes the selection.
        /// </summary>
        public override EditMode GetMode(double x, double y)
        {
            // Manage Click 
            Shape shape = render.GetShapeFromPoint(x, y); // Get Shape for cursor manage
            if (shape == null)
                return EditMode.Draw;
            shape = shape.Root;
            if (shape is ConnShape)
            {
                if (driver.IsCtrlKeyPressed)
                {
                    editor.SelectUpdate(shape);
                }
                else
                {
                    // If a JackShape lies under the point, it is selected instead of the whole
                    // connector.
                    Shape jack = render.GetShapeFromPoint(x, y, typeof(JackShape));
                    if (jack == null)
                        editor.SelectShape(shape);
                    else
                        editor.SelectShape(jack);
                }

                return EditMode.None;
            }
            // With Ctrl held, the selection is toggled and no drag follows. Without Ctrl, only
            // this shape is selected and the drag moves it.
            if (shape.Selectable)
            {
                if (driver.IsCtrlKeyPressed)
                {
                    editor.SelectUpdate(shape);
                    return EditMode.None;
                }
                editor.SelectShape(shape);
            }
            else
                return EditMode.Draw;
            return EditMode.Move;
        }
        public override void CursorOver(double x, double y)
        {
            // Manage cursor image
            Shape shape = render.GetShapeFromPoint(x, y); // Get Shape for cursor manage
            if (shape != null && shape.Selectable)
                canvas.Cursor = Resource.CrReadyMove;
            else
                canvas.Cursor = Cursor;
            driver.RaiseOnCursorPos($"X: {(int)x}, Y: {(int)y}");
        }
        /// <summary>
        /// Start must come before Resume and Stop, because both of them read startX and startY.
        /// </summary>
        public override void Draw(DrawState state, double x, double y)
        {
            if (state == DrawState.Start)
            {
                startX = x;
                startY = y;
                Canvas.SetLeft(charact, x);
                Canvas.SetTop(charact, y);
                charact.Width = 0;
                charact.Height = 0;
                // Add action
                canvas.Children.Add(this.charact);
                driver.RaiseOnCursorPos($"Begin: {(int)startX},{(int)startY}");
                return;
            }
            if (state == DrawState.Resume)
            {
                Rect rect = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
                Canvas.SetLeft(this.charact, rect.X);
                Canvas.SetTop(this.charact, rect.Y);
                this.charact.Width = rect.Width + Tool.Arranged;
                this.charact.Height = rect.Height + Tool.Arranged;
                driver.RaiseOnCursorPos($"Begin: {(int)startX},{(int)startY}; Size: {(int)charact.Width}x{(int)charact.Height}");
            }
            else if (state == DrawState.Stop)
            {
                canvas.Children.Remove(this.charact);
                Rect rect = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
                // A drag narrower or shorter than one grid step counts as a click. For example,
                // with GridStep 10, a 5x40 drag goes to MarkShapeUnderCursor, while a 30x40 drag
                // selects everything inside the rectangle.
                if (rect.Width < driver.editor.GridStep || rect.Height < driver.editor.GridStep)
                {
                    MarkShapeUnderCursor(x, y);
                }
                else
                {
                    editor.SelectShapes(rect);
                }
                // The position readout is cleared once the drag ends.
                driver.RaiseOnCursorPos($"");
            }
        }
        public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        { }
        public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y)
        { }
    }
}
