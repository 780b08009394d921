/*
 * Base for jump tools. It owns a preview polygon that appears on the first cursor move after
 * Activate and then follows the cursor. Deactivate removes it only if it was shown.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools {
	abstract class JumpTool: Tool {

		protected Polygon charact;
		protected bool fly;
		/// <summary>
		/// True from Activate until the first CursorOver. While it is set, the polygon has not been
		/// added to the canvas.
		/// </summary>
		private bool first;

		public JumpTool(Driver driver): base(driver) {
		}

		public override void Activate() {
			first = true;
		}

		public override void Deactivate() {
			// Nothing was added yet, so there is nothing to remove.
			if (first) return;
			if (fly) {
				fly = false;
				canvas.Children.Remove(charact);
			}
		}

		public override void CursorOver(double x, double y) {
			editor.Arrange(ref x);
			editor.ArrangeMiddle(ref y);
			if (first) {
				first = false;
				fly = true;
				canvas.Children.Add(charact);
			}
			// Places the polygon's top-left at the cursor minus JumpWidth and JumpHeight.
			Canvas.SetLeft(charact, x - editor.drawing.JumpWidth);
			Canvas.SetTop(charact, y - editor.drawing.JumpHeight);
		}

		/// <summary>Отключено (для прыжков).</summary>
		public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y) {
		}
	}

}
