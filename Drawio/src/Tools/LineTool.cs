/*
 * Draws and edits lines through a preview Polyline on the canvas. In Draw, Start adds a
 * zero-length line and Resume moves its second point. Stop removes the preview and either creates
 * the line through editor.DrawLine or, for a tiny drag, selects the shape under the cursor
 * instead. Build extends the selected line at its start or end, with iLast tracking the point that
 * moves. Size and FinishSize edit single points while the Line tool is active, and otherwise
 * resize the line's bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Drawio.Shapes;

namespace Drawio.Tools {

	internal sealed class LineTool: Tool {

		private Polyline charact = new() { Stroke = Brushes.Black, StrokeThickness = 1, };

		public LineTool(Driver driver): base(driver) {
		}

		public override Cursor Cursor
			=> Resource.CrLine;

		public override Type ShapeType
			=> typeof(LineShape);

		public override DrawTool DrawTool
			=> DrawTool.Line;

		public override void Draw(DrawState state, double x, double y) {
			editor.Arrange(ref x);
			// Both coordinates pass through editor.Arrange before use.
			editor.Arrange(ref y);
			if (state == DrawState.Start) {
				// начало: cделали исходную линию нулевой длины, 
				// добавили её на экран и ждём дальше
				charact.Points = new List<Point> { new Point(x, y), new Point(x, y) };
				// The preview stays on the canvas until Stop removes it.
				canvas.Children.Add(charact);
			} else if (state == DrawState.Resume) {
				// продолжение: вторую точку линии выставили в новую позицию,
				// перерисовали линию
				if (charact.Points == null) return;
				// Keeps the first point and assigns a new list. Changing the Points property makes
				// the polyline update.
				Point pt1 = charact.Points[0];
				charact.Points = new List<Point>();
				charact.Points.Add(pt1);
				charact.Points.Add(new Point(x, y));
			} else if (state == DrawState.Stop) {
				// конец: удалили линию (теперь ей заведует движок), рисуем новую
				canvas.Children.Remove(charact);
				// Points is null when Stop arrives without a Start.
				if (charact.Points?.Count == 2) {
					IList<Point> arr = charact.Points!;
					// If the endpoints span less than GridStep both across and down, the action
					// counts as a click. For example, with GridStep 10, a drag from (0,0) to (5,3)
					// selects instead of drawing.
					Rect r = Rect.Normalize(arr[0].X, arr[0].Y, arr[1].X, arr[1].Y, driver.IsShiftKeyPressed);
					if (r.Width < driver.editor.GridStep && r.Height < driver.editor.GridStep) {
						MarkShapeUnderCursor(x, y);
					} else {
						driver.editor.DrawLine(new[] { arr[0].X, arr[0].Y, arr[1].X, arr[1].Y });
					}
				}
				// Reset, so a later Resume without a Start returns early.
				charact.Points = null;
			}
		}

		/// <summary>отрисовка линии при построении</summary>
		public override void Build(DrawState state, double x, double y) {
			// The first selected shape must be a LineShape. A different type throws
			// ArgumentException, and an empty selection makes First throw.
			LineShape sh = editor.Selected.First() as LineShape ?? throw new ArgumentException();
			editor.Arrange(ref x);
			editor.Arrange(ref y);
			if (state == DrawState.Start) {
				// начало: создаём линию с расширеными координатами
				charact.Points = new List<Point>();
				sh.points.ForEach(p => charact.Points.Add(new Point(p.x, p.y)));
				// BuildFromId 0 puts the new point in front (index 0). Any other value appends it
				// at index points.Count, which is the last index of the preview list.
				if (BuildFromId == 0) {
					// включаем отрисовку в начало
					iLast = 0;
					charact.Points.Insert(0, new Point(x, y));
				} else {
					// включаем в конец
					iLast = sh.points.Count;
					charact.Points.Add(new Point(x, y));
				}
				canvas.Children.Add(charact);
			} else if (state == DrawState.Resume) {
				var arr = charact.Points;
				// Replaces the moving point, then copies everything into a new list so the
				// polyline redraws.
				arr[iLast] = new Point(x, y);
				charact.Points = new List<Point>();
				foreach (var pt in arr) {
					charact.Points.Add(pt);
				}
			} else if (state == DrawState.Stop) {
				canvas.Children.Remove(charact);
				// The editor commits the final point at the end chosen by BuildFromId.
				driver.editor.BuildLine(new(x, y), BuildFromId);
				charact.Points = null;
			}
		}

		/// <summary>Закончили модификацию линии - перестраиваем её</summary>
		internal override void FinishSize(Shape shape, int id, double dx, double dy, double x, double y) {

			// With the Line tool active, a handle drag moves one point through ModifyLine.
			// Otherwise it is an ordinary resize of the selection. Both use marker.CurrentId, not
			// id.
			if (driver.DrawTool == DrawTool.Line) {
				driver.Arrange(ref x);
				driver.Arrange(ref y);
				editor.ModifyLine(new(x, y), marker.CurrentId);
			} else {
				editor.SizeSelected(marker.CurrentId, dx, dy);
			}
		}

		public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y) {
			// Only Resume updates the preview. Start and Stop do nothing here.
			if (state == DrawState.Resume) {
				LineShape sh = shape as LineShape ?? throw new ArgumentException("shape");
				List<_Point> pts;
				if (driver.DrawTool == DrawTool.Line) {
					// With the Line tool active, only the point for handle id changes.
					pts = sh.CalculateChange(id, dx, dy);
					render.LineUpdate(sh, pts);
					return;
				}
				// Otherwise the bounding box is resized, and children follow the new rectangle r.
				Rect r = sh.CalculateSize(id, dx, dy, out _, out pts);
				shape.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
				render.LineUpdate(sh, pts);
			}
		}

		public override void SizeFromGroup(DrawState state, Shape shape, List<Rect> bounds, int id, _Point offset, Rect oldBound, _Point center, _Point org) {
			LineShape sh = shape as LineShape ?? throw new ArgumentException("shape");
			// The last entry of bounds is the enclosing group's new frame.
			Rect newBound = bounds[^1];
			Rect r = shape.CalculateSizeFromBound(bounds[^1], id, oldBound, offset.x, offset.y, true);
			// PointsFromGroupBound receives a copy of the line's points, mapped from oldBound to
			// newBound.
			var pts = new List<_Point>();
			sh.points.ForEach(p => pts.Add(new(p.x, p.y)));
			sh.PointsFromGroupBound(newBound, oldBound, id, pts);
			// The line's own bound is appended before render receives the chain.
			bounds.Add(r);
			render.LineUpdate(sh, pts, bounds);
		}

		/// <summary>
		/// Index, in charact.Points, of the point that moves during Build.
		/// </summary>
		private int iLast;

	} // class LineTool 

}
