/*
 * Handles jack shapes, which move together with connections but are never drawn or resized on
 * their own: Draw and Size throw. Whenever a jack moves, whether by itself or with its parent,
 * each connection in conns is passed to driver.connTool.JackMoving so that the connection's end
 * follows. Connections that are themselves in the editor's selection are mostly skipped or
 * filtered. SizeFromParent works out the jack's new rectangle from the parent's bound and passes
 * it to connTool.JackSizing.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools {
	sealed class JackTool: Tool {
		public JackTool(Driver driver): base(driver) {
		}
		public override Cursor Cursor
			=> Resource.CrJack;
		public override Type ShapeType
			=> typeof(JackShape);

		public override DrawTool DrawTool
			=> DrawTool.Jack;

		public override void Draw(DrawState state, double x, double y) {
			// Always throws.
			throw new NotImplementedException("джек не рисуется вручную!");
		}

		/// <summary>Передача: фигуру сдвинули. </summary>
		public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy) {
			if (shape is null) throw new ArgumentNullException(nameof(shape));
			JackShape js = shape as JackShape ?? throw new ArgumentException("shape != JackShape");
			// There is no Stop case, so a direct move tells connections nothing on release.
			switch (state) {
				case DrawState.Start:
					base.Move(state, shape, dx, dy, rawx, rawy);
					js.conns?.ForEach(c => {
						// Skips connections that are selected themselves. The
						// Where(...).Count()==0 test is a "not contained" check.
						if (editor.Selected.Where(s=>s==c).Count()==0) {
							driver.connTool.JackMoving(state, c, js, dx, dy);	
						}
					});
					break;
				case DrawState.Resume:
					base.Move(state, js, dx, dy, rawx, rawy);
					js.conns?.ForEach(c => {
							if (editor.Selected.Where(s=>s==c).Count()==0){
							driver.connTool.JackMoving(state, c, js, dx, dy);
							}
					});
					break;
			}
		}

		/// <summary>Передатчик: перешёл стопку. </summary>
		public override void MoveFromParent(DrawState state, Shape shape, double dx, double dy) {
			if (shape is null) throw new ArgumentNullException(nameof(shape));
			JackShape js = shape as JackShape ?? throw new ArgumentException("shape != JackShape");
			switch (state) {
				case DrawState.Start:
					// Start notifies every connection with a zero delta.
					js.conns?.ForEach(c => {
						driver.connTool.JackMoving(state, c, js, 0,0);	
					});
					break;
				case DrawState.Resume:
					base.MoveFromParent(state, shape, dx, dy);
					js.conns?.ForEach(c => {
						// An unselected connection moves only when the jack's parent has a
						// different Root than the connection.
						if (!editor.Selected.Contains(c)) {
							if(js.Parent.Root!=c.Root){
							driver.connTool.JackMoving(state, c, js, dx,dy);}
						} else {
							// For a selected connection, it finds the jack at the opposite end. It
							// moves this end only when that jack's parent is not selected as well.
							var otherJack = c.srcJack == js ? c.dstJack : c.srcJack;
							if (!editor.Selected.Contains(otherJack.Parent)) {
								driver.connTool.JackMoving(state, c, js, dx, dy);
							}
						}
					});
					break;
				case DrawState.Stop:
					// Stop notifies every connection without filtering.
					js.conns?.ForEach(c => {
						driver.connTool.JackMoving(state, c, js, dx, dy);
					});
					break;
			}
		}

		public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y) {
			throw new Exception("Jack не может менять размер");
		}

		/// <summary>Передача: может за краешек случайно потянем свою стопку - надо перерисовать.</summary>
		public override void SizeFromParent(DrawState state, Shape shape, Rect bound, int id) {
			if (shape is null) throw new ArgumentNullException(nameof(shape));
			// Rect.NullRect counts as a missing bound.
			if (bound==Rect.NullRect) throw new ArgumentNullException(nameof(bound));
			JackShape js = shape as JackShape ?? throw new ArgumentException("shape != JackShape");
			// The rectangle is computed once and used in every state.
			Rect r = js.GetSizeFromParent(bound);
			switch (state) {
				case DrawState.Start:
					js.conns?.ForEach(c => driver.connTool.JackSizing(state, c, js, r));
					break;
				case DrawState.Resume:
					// Children and the jack's own redraw are updated only on Resume. Start and
					// Stop only inform connections.
					js.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
					render.Size(js, r);
					js.conns?.ForEach(c => driver.connTool.JackSizing(state, c, js, r));
					break;
				case DrawState.Stop:
					js.conns?.ForEach(c => driver.connTool.JackSizing(state, c, js, r));
					break;
			}
		}

	} // class JackTool

}
