/*
 * Two tools, one for jump sources and one for jump destinations. They differ only in their shape
 * type, cursor and the point list of the preview polygon. Each constructor builds its lime-filled
 * polygon from the drawing's point list, and JumpTool makes it follow the cursor. On Start, Move
 * hands over to the base. On Resume, it moves the children, the rendering and the marker itself
 * and does not call base.Move. Stop is ignored.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools {

	sealed class JumpSrcTool: JumpTool {

		public override Type ShapeType
			=> typeof(JumpSrcShape);

		public override DrawTool DrawTool
			=> DrawTool.JumpSrc;

		public JumpSrcTool(Driver driver): base(driver) {
			// The preview outline comes from editor.drawing.JumpSrcPonts.
			charact = new Polygon();
			// ??= makes sure a list exists before points are added.
			charact.Points ??= new List<Point>();
			foreach (_Point pt in editor.drawing.JumpSrcPonts) {
				charact.Points.Add(new Point(pt.x, pt.y));
			}
			charact.Stroke = Brushes.Black;
			charact.Fill = Brushes.LimeGreen;
		}

		public override Cursor Cursor
			=> Resource.CrJumpSrc;

		/// <summary>
		/// The cursor-following preview is placed by JumpTool.CursorOver. Draw only aligns x and y.
		/// </summary>
		public override void Draw(DrawState state, double x, double y) {
			editor.Arrange(ref x);
			editor.ArrangeMiddle(ref y);
			if (fly) {
				// при движении ничего не делаем: пусть прыгает за
				// курсором
			}
		}

		public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy) {
			switch (state) {
				case DrawState.Start:
					base.Move(state, shape, dx, dy, rawx, rawy);
					break;
				// Moves children, render and selection marker directly by the delta, without going
				// through base.Move.
				case DrawState.Resume:
					shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx, dy));
					render.Move(shape, dx, dy);
					marker.Move(shape, dx, dy);
					break;
			}
		}
	} // class JumpSrcTool

	sealed class JumpDstTool: JumpTool {

		public override Type ShapeType
			=> typeof(JumpDstShape);

		public override DrawTool DrawTool
			=> DrawTool.JumpDst;

		public JumpDstTool(Driver driver): base(driver) {
			// The preview outline comes from editor.drawing.JumpDstPonts.
			charact = new Polygon();
			charact.Points ??= new List<Point>();
			foreach (_Point pt in editor.drawing.JumpDstPonts) {
				charact.Points.Add(new Point(pt.x, pt.y));
			}
			charact.Stroke = Brushes.Black;
			charact.Fill = Brushes.LimeGreen;
		}

		public override Cursor Cursor
			=> Resource.CrJumpDst;

		public override void Draw(DrawState state, double x, double y) {
			editor.Arrange(ref x);
			editor.ArrangeMiddle(ref y);
			if (fly) {
				// при движении ничего не делаем: пусть прыгает за
				// курсором
			}
		}

		/// <summary>
		/// Same move handling as JumpSrcTool.
		/// </summary>
		public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy) {
			switch (state) {
				case DrawState.Start:
					base.Move(state, shape, dx, dy, rawx, rawy);
					break;
				case DrawState.Resume:
					shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx, dy));
					render.Move(shape, dx, dy);
					marker.Move(shape, dx, dy);
					break;
			}
		}
	} // class JumpDstTool

}
