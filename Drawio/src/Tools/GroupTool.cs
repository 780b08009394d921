/*
 * Lets a group shape be moved, resized and rotated as one unit and passes each change down to what
 * it holds. Calling Draw always throws. Each operation handles the group itself first. It then
 * calls driver.ToolFor on every entry of items (the *FromGroup methods) and every entry of Childs
 * (the *FromParent methods), so a nested group comes back into this same class and recurses. A
 * resize computes the new bound once and hands items a list of bounds that grows by one rectangle
 * per nesting level. A rotation turns the cursor into an angle around the pin, previews it on
 * Resume and commits it through the editor on Stop.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools {

	public class GroupTool: Tool {

		private readonly Rectangle charact = new Rectangle {
			Stroke = Brushes.Black,
			StrokeThickness = 1,
		};

		public GroupTool(Driver driver): base(driver) {
		}

		public override Cursor Cursor
			=> Resource.CrGroup;
		public override Type ShapeType
			=> typeof(GroupShape);

		public override DrawTool DrawTool
			=> DrawTool.Group;

		public override void Draw(DrawState state, double x, double y) {
			// Always throws, so the driver must not route drawing to this tool.
			throw new NotImplementedException("группа не рисуется вручную!");
		}

		/// <summary>События: элемент передвигается.</summary>
		public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy) {
			// Start and Stop only run the base move for the group itself. Only Resume passes the
			// delta on to items and children, so members follow the group while it is dragged.
			switch (state) {
				case DrawState.Start:
					base.Move(state, shape, dx, dy, rawx, rawy);
					break;
				case DrawState.Resume:
					base.Move(state, shape, dx, dy, rawx, rawy);
					// Throws ArgumentException when the shape is not a GroupShape.
					var sh = shape as GroupShape ?? throw new ArgumentException("shape");
					// A nested group's tool is this class, so its MoveFromGroup recurses into that
					// group's own items.
					sh.items.ForEach(i => driver.ToolFor(i).MoveFromGroup(state, i, dx, dy, rawx, rawy));
					sh.Childs?.ForEach(i => driver.ToolFor(i).MoveFromParent(state, i, dx, dy));
					break;
				case DrawState.Stop:
					base.Move(state, shape, dx, dy, rawx, rawy);
					break;
			}
		}

		/// <summary>Извещение, что группа сдвигается из группы</summary>
		public override void MoveFromGroup(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy) {
			// Unlike Move, this passes whatever state it receives straight on to the items.
			base.MoveFromGroup(state, shape, dx, dy, rawx, rawy);
			var sh = shape as GroupShape ?? throw new ArgumentException("shape");
			sh.items.ForEach(i => driver.ToolFor(i).MoveFromGroup(state, i, dx, dy, rawx, rawy));
		}

		/// <summary>изменение размера фигуры</summary>
		public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y) {
			GroupShape sh = shape as GroupShape ?? throw new ArgumentException("shape");
			// Captured before CalculateSizeGroup, so every item receives the group's bound from
			// before this step as its reference frame.
			Rect oldBound = sh.Bound;
			// Computes the new frame r for handle id. The offset, center and org it outputs go
			// unchanged to each item.
			Rect r = sh.CalculateSizeGroup(id, dx, dy, out _Point offset, out _Point center, out _Point org);
			// All three states notify children and items in the same way. Only Resume also redraws
			// the group's own frame through render.Size.
			if (state == DrawState.Start) {
				sh.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
				// Each item gets its own new list that holds only r. SizeFromGroup appends to that
				// list, so siblings never share one.
				sh.items.ForEach(item => driver.ToolFor(item).SizeFromGroup(state, item, new List<Rect>(new[] { r }), id, offset, oldBound, center, org));
			} else if (state == DrawState.Resume) {
				render.Size(sh, r);
				sh.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
				sh.items.ForEach(item => driver.ToolFor(item).SizeFromGroup(state, item, new List<Rect>(new[] { r }), id, offset, oldBound, center, org));
			} else if (state == DrawState.Stop) {
				sh.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
				sh.items.ForEach(item => driver.ToolFor(item).SizeFromGroup(state, item, new List<Rect>(new[] { r }), id, offset, oldBound, center, org));
			}
		}

		/// <summary>Извещение о том что группа меняется размер по границе bound, причем рамка этой группы была изменена из-за изменения другой группы</summary>
		public override void SizeFromGroup(DrawState state, Shape shape, List<Rect> bounds, int id, _Point offset, Rect oldBound, _Point center, _Point org) {
			// Holds this nested group's bound before the change. It becomes the reference frame
			// for its own items.
			Rect myOldBound = shape.Bound;
			// The last entry of bounds is the enclosing group's new frame. Whether the shape
			// scales with it depends on Policy.Shape.IsScaleGroupInGroup.
			Rect r = shape.CalculateSizeFromBound(bounds[^1], id, oldBound, offset.x, offset.y, Policy.Shape.IsScaleGroupInGroup);
			// The list now runs from the outermost frame to this group's frame, and render gets
			// the whole chain.
			bounds.Add(r);
			render.SizeFromGroup(shape, bounds);
			shape.Childs?.ForEach(c => driver.ToolFor(c).SizeFromParent(state, c, r, id));
			// The offset is recalculated as this group's own shift. For example, old X 10 and new
			// X 14 give offset.x 4. Items then scale against myOldBound instead of the outer
			// group's bound, and each item gets a copy of bounds.
			offset = new(r.X - myOldBound.X, r.Y - myOldBound.Y);
			((GroupShape)shape).items.ForEach(i => driver.ToolFor(i).SizeFromGroup(state, i, new(bounds), id, offset, myOldBound, center, org));
		}

		public override void Rotate(DrawState state, Shape shape, int id, double x, double y) {
			_ = shape ?? throw new ArgumentNullException(nameof(shape));
			var sh = shape as GroupShape ?? throw new Exception("GroupTool.Rotate() -> shape as GroupShape");
			double stX = 0;
			// The reference vector is (0, PinHeadY), measured from the pin.
			double stY = shape.PinHeadY;
			// The cursor vector, taken from the pin's position on the canvas.
			double cuX = x - (shape.X + shape.PinX);
			double cuY = y - (shape.Y + shape.PinY);
			Vector v1 = new(stX, stY);
			Vector v2 = new(cuX, cuY);
			// Difference of the two atan2 angles in degrees, truncated to int. For v1 (0,-10) and
			// v2 (10,0): 0 - (-90) = 90.
			int ang = (int)((Math.Atan2(v2.Y, v2.X) - Math.Atan2(v1.Y, v1.X)) * 180 / Math.PI);
			// Subtracts the current angle, so ang is counted from the shape's present rotation.
			ang = (int)(ang - shape.Angle);
			// Adds 360 until the angle is non-negative, so -30 becomes 330.
			while (ang < 0) { ang = 360 + ang; }
			// Snaps down to a multiple of Multiple: with Multiple 15, 37 becomes 30. A Multiple of
			// 0 turns snapping off.
			if (Multiple != 0) {
				ang -= ang % Multiple;
			}
			// Start is not handled. Resume only redraws; Stop commits through
			// editor.RotateSelected.
			switch (state) {
				case DrawState.Resume:
					shape.Childs?.ForEach(c => driver.ToolFor(c).RotateFromParent(state, c, ang));
					sh.items.ForEach(c => driver.ToolFor(c).RotateFromGroup(state, c, ang));
					render.Rotate(shape, ang);
					break;
				case DrawState.Stop:
					shape.Childs?.ForEach(c => driver.ToolFor(c).RotateFromParent(state, c, ang));
					sh.items.ForEach(c => driver.ToolFor(c).RotateFromGroup(state, c, ang));
					editor.RotateSelected(shape, ang);
					break;
			}
		}

		public override void RotateFromGroup(DrawState state, Shape shape, int angle) {
			// Only Resume does anything here. It recurses into nested items and redraws the shape;
			// other states are ignored.
			if (state == DrawState.Resume) {
				((GroupShape)shape).items.ForEach(c => driver.ToolFor(c).RotateFromGroup(state, c, angle));
				render.Rotate(shape, angle);
			}
		}

	}

}
