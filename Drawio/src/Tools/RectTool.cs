/*
 * Draws a rectangle by dragging. Start records the snapped anchor and shows a zero-size preview.
 * Resume normalizes anchor and cursor, taking the Shift state into account, and resizes the
 * preview while reporting position and size through RaiseOnCursorPos. Stop removes the preview and
 * either creates the rectangle or selects the shape under the cursor.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools {
	internal sealed class RectTool: Tool {

		private double startX;
		private double startY;
		private Rectangle charact = new() { Stroke = Brushes.Black, StrokeThickness = 1, 	};

		public RectTool(Driver driver): base(driver) {
		}

		public override Cursor Cursor
			=> Resource.CrRectangle;

		public override Type ShapeType
			=> typeof(RectShape);

		public override DrawTool DrawTool
			=> DrawTool.Rectangle;

		public override void Draw(DrawState state, double x, double y) {
			editor.Arrange(ref x);
			editor.Arrange(ref y);
			if (state == DrawState.Start) {
				startX = x;
				startY = y;
				Canvas.SetLeft(charact, x);
				Canvas.SetTop(charact, y);
				charact.Width = 0;
				charact.Height = 0;
				canvas.Children.Add(charact);
				driver.RaiseOnCursorPos($"Begin: {(int)startX},{(int)startY}");
			} else if (state == DrawState.Resume) {
				Rect rect = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
				Canvas.SetLeft(charact, rect.X);
				Canvas.SetTop(charact, rect.Y);
				// Tool.Arranged is added to the preview's width and height.
				charact.Width = rect.Width + Tool.Arranged;
				charact.Height = rect.Height + Tool.Arranged;
				driver.RaiseOnCursorPos($"Begin: {(int)startX},{(int)startY}; Size: {(int)rect.Width}x{(int)rect.Height}");
			} else if (state == DrawState.Stop) {
				canvas.Children.Remove(charact);
				Rect r = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
				// Either side under GridStep counts as a click. For example, with GridStep 10, a
				// 40x6 drag selects.
				if (r.Width < driver.editor.GridStep || r.Height < driver.editor.GridStep) {
					MarkShapeUnderCursor(x, y);
				} else {
					driver.editor.DrawRectangle(r.X, r.Y, r.Width, r.Height, true, 0, 0);
				}
				// Clears the position text shown during the drag.
				driver.RaiseOnCursorPos("");
			}
		}

	}
}
