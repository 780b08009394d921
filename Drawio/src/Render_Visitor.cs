/*
 * Builds an Avalonia visual for each model shape on the render's canvas and keeps it in step with
 * the model, one Visit overload per shape type. Each Visit reads the ApplyMode from list[0]. Map
 * and Insert create the element, link it through shape.Visual with the shape as DataContext, place
 * and rotate it, then append it to or insert it into canvas.Children. The other modes find that
 * element again through render.ElementFromShape and change it in place. Move, Size, SizeGroup and
 * Rotate here change only the visual, while Update re-reads the model and cascades to attached
 * children such as hubs, labels and point shapes. The CreateUIElement builders return detached,
 * unplaced elements for grid cells and button content, or throw NotSupportedException for types
 * that have none.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Drawio.Media;
using Drawio.Shapes;
using Drawio.Widgets;
using System;
using System.Collections.Generic;
using static Avalonia.Media.Brushes;

namespace Drawio
{
    public partial class Render
    {
        /// <summary>
        /// Visual builder for each shape type. list[0] is always an ApplyMode. list[1] is the
        /// mode's argument: an int index for Insert, a Point delta for Move, a Rect for Size, a
        /// List&lt;Rect&gt; for SizeGroup and an int angle for Rotate.
        /// </summary>
        private class Visitor : IShapeVisitor, IElementFactory
        {
            /// <summary>
            /// Back-reference to the owning Render; the nested class uses it to reach the canvas,
            /// the page and Render's private styling and rotation helpers (SetStroke, SetFill,
            /// SetFont, BaseRotate).
            /// </summary>
            private readonly Render render;

            /// <summary>
            /// Render creates exactly one visitor in its constructor, passing itself, so the
            /// visitor and the canvas it draws on stay paired for the Render's lifetime; a null
            /// render throws ArgumentNullException.
            /// </summary>
            public Visitor(Render render)
            {
                this.render = render ?? throw new System.ArgumentNullException("render");
            }

            /// <summary>
            /// A connector has no detached form, so a grid cell or button whose content is a
            /// connector fails here with NotSupportedException.
            /// </summary>
            public object CreateUIElement(ConnShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws a connector as a single Polyline whose points are kept in canvas coordinates.
            /// Move redraws the points shifted by the pending delta, Update redraws them from the
            /// model and restyles, and the Size and Rotate branches leave the element as it is.
            /// </summary>
            public void Visit(ConnShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    // A connector inside a grid is not drawn on the canvas; returning here leaves
                    // Visual as it was, and the later modes' type checks then find no Polyline to
                    // change.
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    // A connector keeps its points in canvas coordinates, so unless it is rotated
                    // it stays at the canvas origin.
                    var widget = new Avalonia.Controls.Shapes.Polyline() { DataContext = shape };
                    // Setting Visual is what lets ElementFromShape find this Polyline in every
                    // later mode; without it Move and Update would do nothing.
                    shape.Visual = widget;

                    if (shape.Hub != null)
                    {
                        // A hub at exactly (0, 0) is taken as not yet placed, and the connector is
                        // drawn red so that shows.
                        if (shape.Hub.X == 0 && shape.Hub.Y == 0)
                        {
                            // In this case only the stroke colour is set, so thickness, dash
                            // pattern and line caps keep the Polyline's defaults rather than the
                            // model pen's values.
                            widget.Stroke = Red;
                        }
                        else
                        {
                            render.SetStroke(widget, shape);
                        }
                    }
                    else
                    {
                        render.SetStroke(widget, shape);
                    }
                    // Left and Top are set only for a rotated connector, to anchor its rotation;
                    // unrotated connectors rely on the canvas default position.
                    if (shape.Angle != 0)
                    {
                        Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                        Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                        // BaseRotate resets the transform origin to (0, 0), so the pivot is (PinX,
                        // PinY) measured from the Left and Top just set; a connector at (100, 40)
                        // with pin (10, 5) turns about canvas point (110, 45).
                        render.BaseRotate(widget, shape);
                    }
                    widget.Points = new List<Avalonia.Point>();
                    // Each point is shifted by half a pixel so a 1 px stroke falls on pixel
                    // centres; a model point (10, 20) is drawn at (10.5, 20.5).
                    shape.points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5, p.y + 0.5)));

                    // Map appends the element on top of the z-order; Insert reads the z-position
                    // that Render.Insert checked for being non-negative.
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                }
                else if (mode == ApplyMode.Move)
                {
                    // The delta is the pending drag offset; the model's points are read but never
                    // written in this branch.
                    var delta = (Avalonia.Point)list[1];
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline widget)
                    {

                        // While dragging, the points are redrawn moved by the delta; the model
                        // points themselves do not change.
                        widget.Points = new List<Avalonia.Point>();
                        // Example: a point (40, 60) with delta (5, -3) is drawn at (45.5, 57.5),
                        // and Update later redraws it at (40.5, 60.5) unless the model points have
                        // moved.
                        shape.points.ForEach(pt => widget.Points.Add(new Avalonia.Point(pt.x + delta.X + 0.5, pt.y + delta.Y + 0.5)));
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                }
                else if (mode == ApplyMode.Rotate)
                {
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline widget)
                    {
                        // A fresh list replaces the old one instead of clearing it, so the points
                        // are rebuilt completely on every Update.
                        widget.Points = new List<Avalonia.Point>();
                        // pts, when set, is drawn instead of the base points list; otherwise
                        // points is used.
                        if (shape.pts != null)
                        {
                            shape.pts.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5, p.y + 0.5)));
                        }
                        else
                        {
                            shape.points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5, p.y + 0.5)));
                        }
                        // The stroke is re-read on Update, so pen colour, dash, thickness and cap
                        // changes made in the model reach the element; a red not-yet-placed
                        // marking from Map is replaced here.
                        render.SetStroke(widget, shape);
                        if (shape.Hub != null)
                        {
                            // The hub is refreshed after the line so that its marker follows the
                            // connector's new route.
                            shape.Hub.Apply(this, ApplyMode.Update);
                        }
                    }
                }

            }

            /// <summary>
            /// Groups cannot be built detached, so a group as grid cell or button content throws
            /// NotSupportedException.
            /// </summary>
            public object CreateUIElement(GroupShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws a group as a Rectangle spanning its bounds. SetStroke returns early for
            /// groups, so the rectangle has no outline, and it is filled only when GroupVisible is
            /// set. Every mode after Map and Insert acts only if the stored visual is still a
            /// Rectangle.
            /// </summary>
            public void Visit(GroupShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    var widget = new Avalonia.Controls.Shapes.Rectangle() { DataContext = shape };
                    shape.Visual = widget;
                    // With GroupVisible off no fill is assigned at all, leaving the Rectangle's
                    // Fill unset; SetFill also checks the flag, so either test alone keeps the
                    // group unfilled.
                    if (Render.GroupVisible)
                        render.SetFill(widget, shape);
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    // Sizes are one pixel larger than the model: a 1 px stroke with its edge at
                    // the far coordinate needs that extra column and row to be drawn whole.
                    widget.Width = shape.Width + Arranged;
                    widget.Height = shape.Height + Arranged;
                    // BaseRotate composes the group's own angle about its pin with the angles of
                    // any groups that enclose it, outermost last.
                    render.BaseRotate(widget, shape);
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                }
                else if (mode == ApplyMode.Move)
                {
                    // Move, Size, SizeGroup, Rotate and Update share the helpers below with
                    // rectangles, ellipses and texts, so a change to a helper affects all four
                    // shape kinds.
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        MoveShape(shape, (Avalonia.Point)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        SizeShape(shape, (Rect)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.SizeGroup)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        SizeShapeFromGroup(shape, (List<Rect>)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        RotateShape(shape, (int)list[1], widget);
                    }
                }

                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        // For a group, UpdateShape's SetStroke adds no stroke and SetFill keeps
                        // the current fill unless GroupVisible is set, so in practice Update
                        // re-places, resizes and re-rotates the rectangle.
                        UpdateShape(shape, widget);
                    }
                }
            }

            /// <summary>
            /// Builds a styled Rectangle with no position or rotation. The canvas path adds those
            /// in AddShape; the grid path places the element inside a cell Border instead, and the
            /// button path uses it as the button's content.
            /// </summary>
            public object CreateUIElement(RectShape shape)
            {
                var widget = new Avalonia.Controls.Shapes.Rectangle() { DataContext = shape };
                shape.Visual = widget;

                render.SetStroke(widget, shape);
                render.SetFill(widget, shape);
                // A size of zero or less leaves Width and Height unset, so the element takes its
                // natural size.
                if (shape.Width > 0)
                {
                    // Example with Arranged equal to 1: a 100 x 40 model rectangle becomes a 101 x
                    // 41 element.
                    widget.Width = shape.Width + Arranged;
                }
                if (shape.Height > 0)
                {
                    widget.Height = shape.Height + Arranged;
                }
                return widget;
            }

            /// <summary>
            /// Mode handling for rectangles; each mode after Map and Insert acts only when the
            /// stored visual is a Rectangle.
            /// </summary>
            public void Visit(RectShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    // The cast holds because the RectShape builder above always returns a
                    // Rectangle.
                    var widget = (Avalonia.Controls.Shapes.Rectangle)CreateUIElement(shape);
                    // Without an index, list[1] is absent and -1 is passed; -1 is used only in
                    // Insert mode, where the index is always given.
                    AddShape(shape, mode, widget, list.Length >= 2 ? (int)list[1] : -1);
                }
                else if (mode == ApplyMode.Move)
                {
                    // The delta comes from Render.Move and is shown as a Left and Top offset; the
                    // model X and Y are not changed.
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        MoveShape(shape, (Avalonia.Point)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        SizeShape(shape, (Rect)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.SizeGroup)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        SizeShapeFromGroup(shape, (List<Rect>)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        RotateShape(shape, (int)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Rectangle widget)
                    {
                        UpdateShape(shape, widget);
                    }
                }

            }

            /// <summary>
            /// The position is set and the rotation applied before the element is added, so it
            /// never shows up untransformed.
            /// </summary>
            private void AddShape(Shape shape, ApplyMode mode, InputElement widget, int index)
            {
                Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                render.BaseRotate(widget, shape);
                // index is read only in the Insert branch, so the -1 that Map calls pass never
                // reaches the collection.
                if (mode == ApplyMode.Map)
                {
                    render.canvas.Children.Add(widget as Control);
                }
                else
                {
                    render.canvas.Children.Insert(index, widget as Control);
                }
            }

            /// <summary>
            /// Applies the shape's rotation and every enclosing group's rotation while the shape is
            /// moving. The pivots come from the model X and Y, which are not yet moved, so they
            /// keep the same offset inside the moved element.
            /// </summary>
            private void DynamicMoveShape(InputElement elem, Shape shape)
            {
                // The origin is reset because the matrix below already contains the pivot; a
                // leftover origin from SetAngle would move the pivot a second time.
                elem.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
                Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(shape.PinX, shape.PinY));
                double angle = shape.Angle * Math.PI / 180;
                // The matrix moves the pivot to the origin, rotates and moves it back; with PinX
                // 50 and PinY 20 the local point (50, 20) stays fixed while the rest turns around
                // it.
                var transformMatrix = ((-TM * Avalonia.Matrix.CreateRotation(angle)) * TM);
                if (shape.Group != null)
                {
                    // ext_angle is 0 because a move adds no pending rotation; the groups turn by
                    // their committed angles only.
                    DynamicShape(elem, shape.Group, shape, 0, ref transformMatrix);
                }
                elem.RenderTransform = new MatrixTransform(transformMatrix);
            }

            private void MoveShape(Shape shape, Avalonia.Point p, InputElement elem)
            {
                // Example: a shape at (100, 50) dragged by (12, -4) is shown at (112, 46) while
                // the model keeps 100 and 50.
                Avalonia.Controls.Canvas.SetLeft(elem, shape.X + p.X);
                Avalonia.Controls.Canvas.SetTop(elem, shape.Y + p.Y);
                // The rotation is rebuilt after the position change because group pivots are
                // computed relative to the model position, which is the same offset inside the
                // moved element.
                DynamicMoveShape(elem, shape);
            }

            private void SizeShape(Shape shape, Rect bound, InputElement elem)
            {
                // Example: a bound of (10, 20, 60, 30) puts the element at (10, 20) with a size of
                // 61 x 31.
                Avalonia.Controls.Canvas.SetLeft(elem, bound.X);
                Avalonia.Controls.Canvas.SetTop(elem, bound.Y);
                elem.Width = bound.Width + Arranged;
                elem.Height = bound.Height + Arranged;
                // This overload passes the bound on, so enclosing groups are turned about their
                // stored pins measured from the bound's X and Y instead of the model's.
                render.BaseRotate(elem, shape, bound);
            }
            private void SizeShapeFromGroup(Shape shape, List<Rect> bound_stack, InputElement elem)
            {
                // The last entry is the shape's own new bound; the earlier entries are used only
                // by BaseRotate for the enclosing groups.
                var bound_at_level_0 = bound_stack[bound_stack.Count - 1];
                Avalonia.Controls.Canvas.SetLeft(elem, bound_at_level_0.X);
                Avalonia.Controls.Canvas.SetTop(elem, bound_at_level_0.Y);
                elem.Width = bound_at_level_0.Width + Arranged;
                elem.Height = bound_at_level_0.Height + Arranged;
                // Example: a stack of group (0, 0, 200, 100) then shape (20, 10, 50, 40) places
                // the element at (20, 10), 51 x 41, and turns the group about local (80, 40), the
                // group's new centre.
                render.BaseRotate(elem, shape, bound_stack);
            }

            /// <summary>
            /// ext_angle is extra rotation that has not been committed. It is added only at the
            /// shape's root group, so the whole group tree turns by it once rather than once per
            /// level.
            /// </summary>
            private void DynamicShape(InputElement elem, GroupShape group, Shape shape, double ext_angle, ref Avalonia.Matrix transformMatrix)
            {
                // Degrees are kept here and converted to radians only after the pending angle has
                // been added.
                double angle = group.Angle;
                if (shape.Root == group)
                {
                    angle += ext_angle;
                }
                // The pivot is expressed in the shape's own frame; a group at (0, 0) with pin
                // (100, 50) and a shape at (40, 20) gives a pivot of (60, 30).
                double dx = group.X - shape.X + group.PinX;
                double dy = group.Y - shape.Y + group.PinY;
                var RAD = angle * Math.PI / 180;
                Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(dx, dy));
                // Multiplying on the right applies this group's rotation after the rotations
                // already in the matrix, so inner groups turn before outer ones.
                transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(RAD)) * TM;
                if (group.Group != null)
                {
                    // The recursion stops at the topmost group, whose Group is null, and ext_angle
                    // passes along unchanged so only the root check adds it.
                    DynamicShape(elem, group.Group, shape, ext_angle, ref transformMatrix);
                }

            }

            /// <summary>
            /// For a grouped shape the pending angle passes to its groups. For a shape with no
            /// group it is added to the shape's own angle.
            /// </summary>
            private void DynamicRotateShape(InputElement elem, Shape shape, double ext_angle, ref Avalonia.Matrix transformMatrix)
            {
                // The pin translation is built once and used by both branches, so the shape's own
                // rotation is always about its model pin.
                Avalonia.Matrix TM = Avalonia.Matrix.CreateTranslation(new Avalonia.Point(shape.PinX, shape.PinY));
                if (shape.Group != null)
                {
                    // A grouped shape keeps its committed angle; the pending angle goes to the
                    // root group, which turns the whole group tree including this shape.
                    double RAD = shape.Angle * Math.PI / 180;
                    transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(RAD)) * TM;
                    DynamicShape(elem, shape.Group, shape, ext_angle, ref transformMatrix);
                }
                else
                {
                    // Example: an ungrouped shape with Angle 30 and a pending 15 is drawn at 45
                    // degrees about its pin, while the model keeps 30.
                    double RAD = (shape.Angle + ext_angle) * Math.PI / 180;
                    transformMatrix *= (-TM * Avalonia.Matrix.CreateRotation(RAD)) * TM;
                }
            }

            /// <summary>
            /// tempAngle is extra rotation not yet committed; the model Angle is not changed here.
            /// </summary>
            private void RotateShape(Shape shape, int tempAngle, InputElement elem)
            {
                // Left and Top are reset to the model position, which drops any offset left by an
                // earlier Move preview.
                Avalonia.Controls.Canvas.SetLeft(elem, shape.X);
                Avalonia.Controls.Canvas.SetTop(elem, shape.Y);
                elem.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
                // The matrix starts as identity because DynamicRotateShape multiplies into it
                // rather than creating it.
                Avalonia.Matrix transformMatrix = Avalonia.Matrix.Identity;
                DynamicRotateShape(elem, shape, tempAngle, ref transformMatrix);
                elem.RenderTransform = new MatrixTransform(transformMatrix);
            }

            private void UpdateShape(Shape shape, InputElement elem)
            {
                // Copies the committed model position and size onto the element, replacing any
                // offset, bound or pending angle shown by Move, Size, SizeGroup or Rotate.
                Avalonia.Controls.Canvas.SetLeft(elem, shape.X);
                Avalonia.Controls.Canvas.SetTop(elem, shape.Y);
                elem.Width = shape.Width + Arranged;
                elem.Height = shape.Height + Arranged;
                // The casts assume the visual is an Avalonia shape; the text visual is not, so
                // this update must not be routed to it.
                render.SetStroke((Avalonia.Controls.Shapes.Shape)elem, shape);
                render.SetFill((Avalonia.Controls.Shapes.Shape)elem, shape);
                // The rotation is rebuilt last from the committed angle and pin, replacing the
                // matrix that RotateShape or a resize left on the element.
                render.BaseRotate(elem, shape);
            }

            /// <summary>
            /// Same scheme as the rectangle builder but with an Ellipse, which is inscribed in the
            /// Width x Height box; a size of zero or less leaves that dimension unset.
            /// </summary>
            public object CreateUIElement(ElliShape shape)
            {
                var widget = new Avalonia.Controls.Shapes.Ellipse() { DataContext = shape };
                shape.Visual = widget;

                render.SetStroke(widget, shape);
                render.SetFill(widget, shape);
                if (shape.Width > 0)
                {
                    widget.Width = shape.Width + Arranged;
                }
                if (shape.Height > 0)
                {
                    widget.Height = shape.Height + Arranged;
                }
                return widget;
            }

            /// <summary>
            /// Mode handling for ellipses mirrors the rectangle overload; each mode after Map and
            /// Insert needs the stored visual to be an Ellipse.
            /// </summary>
            public void Visit(ElliShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    var widget = (Avalonia.Controls.Shapes.Ellipse)CreateUIElement(shape);
                    AddShape(shape, mode, widget, list.Length >= 2 ? (int)list[1] : -1);
                }
                else if (mode == ApplyMode.Move)
                {
                    if (render.ElementFromShape(shape) is Ellipse widget)
                    {
                        MoveShape(shape, (Avalonia.Point)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    if (render.ElementFromShape(shape) is Ellipse widget)
                    {
                        SizeShape(shape, (Rect)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.SizeGroup)
                {
                    if (render.ElementFromShape(shape) is Ellipse widget)
                    {
                        SizeShapeFromGroup(shape, (List<Rect>)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                    if (render.ElementFromShape(shape) is Ellipse widget)
                    {
                        RotateShape(shape, (int)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Ellipse widget)
                    {
                        UpdateShape(shape, widget);
                    }
                }

            }

            /// <summary>
            /// Jacks have no detached form, so a jack as grid cell or button content throws
            /// NotSupportedException.
            /// </summary>
            public object CreateUIElement(JackShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws a jack as a two-point horizontal Polyline in canvas coordinates. Move offsets
            /// the whole element, Size redraws the stub at the bound's top-left, the Rotate branch
            /// does nothing, and Update puts the element back at the origin, redraws from the model
            /// and refreshes attached children.
            /// </summary>
            public void Visit(JackShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    // The polyline holds absolute points at the canvas origin: a single horizontal
                    // segment of the jack's width.
                    var widget = new Avalonia.Controls.Shapes.Polyline()
                    {
                        DataContext = shape,
                        Points = new List<Avalonia.Point>() { new Avalonia.Point(shape.X + 0.5, shape.Y + 0.5), new Avalonia.Point(shape.X + shape.Width + 0.5, shape.Y + 0.5) }
                    };
                    // Example: a jack at (20, 40) with Width 30 runs from (20.5, 40.5) to (50.5,
                    // 40.5).
                    shape.Visual = widget;
                    // Map sets only the stroke; Update later also calls SetFill on the same
                    // Polyline.
                    render.SetStroke(widget, shape);
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }

                }
                else if (mode == ApplyMode.Move)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline widget)
                    {
                        // Example: a delta of (8, 0) shows the whole stub 8 px to the right
                        // without rewriting its points.
                        var delta = (Avalonia.Point)list[1];
                        // Only the element is offset by the delta; the absolute points stay the
                        // same, and Update resets the offset to 0.
                        Avalonia.Controls.Canvas.SetLeft(widget, delta.X);
                        Avalonia.Controls.Canvas.SetTop(widget, delta.Y);
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline widget)
                    {
                        var bound = (Rect)list[1];
                        // Only the bound's Left and Top are used; the length stays shape.Width, so
                        // a new bound moves the stub but does not stretch it.
                        widget.Points = new List<Avalonia.Point>() { new Avalonia.Point(bound.Left + 0.5, bound.Top + 0.5), new Avalonia.Point(bound.Left + shape.Width + 0.5, bound.Top + 0.5) };
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                    // нет
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline widget)
                    {
                        // Reset to 0 because the points are absolute; otherwise the element would
                        // stay shifted by the last drag delta on top of the new model position.
                        Avalonia.Controls.Canvas.SetLeft(widget, 0);
                        Avalonia.Controls.Canvas.SetTop(widget, 0);
                        // The points are rebuilt from the committed X, Y and Width, the same
                        // formula Map uses.
                        widget.Points = new List<Avalonia.Point>() { new Avalonia.Point(shape.X + 0.5, shape.Y + 0.5), new Avalonia.Point(shape.X + shape.Width + 0.5, shape.Y + 0.5) };
                        render.SetStroke(widget, shape);
                        render.SetFill(widget, shape);

                        // Attached children (labels, hubs) are refreshed after the jack because
                        // their positions come from it.
                        shape.Childs?.ForEach(child => child.Apply(this, ApplyMode.Update));
                    }
                }
            }

            /// <summary>
            /// Builds a text element with font and rotation but no position. SetAngle's transform
            /// stays on text used in a grid cell or button; on the canvas, Map replaces it with
            /// BaseRotate's matrix. The int casts drop fractions, so an angle of 12.7 becomes 12.
            /// </summary>
            public object CreateUIElement(TextShape shape)
            {

                // The text is copied from the model once here; later changes reach the element
                // only through Update.
                var widget = new TextComponent() { DataContext = shape, Text = shape.text };
                shape.Visual = widget;

                render.SetFont(widget, shape);
                render.SetAngle(widget, (int)shape.Angle, (int)shape.PinX, (int)shape.PinY);
                return widget;
            }

            /// <summary>
            /// Draws a text shape as a TextComponent. Update handles two placements: a text inside
            /// a grid cell is found through its Visual and its Border parent, while a canvas text
            /// is found through ElementFromShape; both then get font, label layout and rotation.
            /// </summary>
            public void Visit(TextShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        // A text inside a grid cell is built by the grid's Map, so reaching this
                        // with Grid set is an error.
                        throw new Exception($"av:syserror: Visit(TextShape >> shape.Grid != null");
                    }
                    // The cast holds because the TextShape builder always returns a TextComponent.
                    var widget = (Render.TextComponent)CreateUIElement(shape);
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    // BaseRotate replaces the transform that SetAngle set in CreateUIElement, so
                    // canvas text always uses the composed group rotation.
                    render.BaseRotate(widget, shape);
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                }
                else if (mode == ApplyMode.Move)
                {
                    // Matching TextComponent rather than TextBlock keeps this branch to elements
                    // built by this class.
                    if (render.ElementFromShape(shape) is Render.TextComponent widget)
                    {
                        MoveShape(shape, (Avalonia.Point)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    if (render.ElementFromShape(shape) is Render.TextComponent widget)
                    {
                        SizeShape(shape, (Rect)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.SizeGroup)
                {
                    if (render.ElementFromShape(shape) is Render.TextComponent widget)
                    {
                        SizeShapeFromGroup(shape, (List<Rect>)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                    if (render.ElementFromShape(shape) is Render.TextComponent widget)
                    {
                        RotateShape(shape, (int)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Update)
                {
                    Render.TextComponent text;
                    // A text in a grid cell is built by the grid, not through Map, so it is
                    // reached through Visual; Update on one that was never built throws.
                    if (shape.Grid != null)
                    {
                        if (shape.Visual != null)
                        {
                            text = (Render.TextComponent)shape.Visual;
                            text.Text = shape.text;
                            // A text in a grid cell sits inside the cell's Border, so the
                            // background is set on that Border. A transparent background leaves
                            // the current brush unchanged.
                            if (text.Parent != null)
                            {
                                var border = (Avalonia.Controls.Border)text.Parent;
                                // Drawio.Media.Colors.Transparent is compared by value, so any
                                // other colour, even a fully transparent one that is not equal to
                                // it, is written to the Border.
                                if (!shape.Background.Equals(Drawio.Media.Colors.Transparent))
                                {

                                    border.Background = new SolidColorBrush(Helper.ToSys(shape.Background));
                                }
                            }
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        var control = render.ElementFromShape(shape);
                        if (control == null)
                        {
                            // An unmapped canvas text has nothing to update.
                            return;
                        }
                        // The as-cast leaves text null for any other visual type, which skips the
                        // font and layout steps below.
                        text = control as Render.TextComponent;
                        if (text != null)
                        {
                            text.Text = shape.text;
                        }
                    }
                    if (text != null)
                    {
                        // Font, colours and decorations are rebuilt for both grid and canvas
                        // texts, so style changes in the model always show after Update.
                        render.SetFont(text, shape);
                        if (shape.Parent is JackShape jk)
                        {
                            // Labels are placed from measured text size: Left aligns the right
                            // edge with the jack's right end and puts the label above it; Bottom
                            // only puts it above. shape.X and shape.Y are written here, so this
                            // also changes the model.
                            Rect textSize = render.GetTextSize(shape.text, shape.font);

                            var w = textSize.Width;
                            var h = textSize.Height;
                            if (jk.side == JackSide.Left)
                            {
                                // Example: a jack at X 100 with Width 40, text 30 wide and margin
                                // x 2 gives X = 100 + 40 - 30 + 2 = 112, so the label's right edge
                                // sits at 142.
                                shape.X = jk.X + jk.Width - w + shape.margin.x;
                                // Example: jack Y 200, text height 16 and margin y -2 give Y =
                                // 182, so the label's bottom is 2 px above the stub.
                                shape.Y = jk.Y - h + shape.margin.y;
                            }
                            if (jk.side == JackSide.Bottom)
                            {
                                // For a bottom-side jack only Y is recomputed; the label's X stays
                                // as the model has it.
                                shape.Y = jk.Y - h + shape.margin.y;
                            }
                        }
                        // A label on a jump destination uses the same above-the-marker rule for Y
                        // and keeps its X.
                        if (shape.Parent is JumpDstShape jpsh)
                        {
                            Rect textSize = render.GetTextSize(shape.text, shape.font);
                            // Example: marker Y 300, text height 14 and margin y 0 give Y = 286.
                            shape.Y = jpsh.Y - textSize.Height + shape.margin.y;
                        }
                        // Left and Top are set after the label layout, so they use the X and Y
                        // just written to the model.
                        Avalonia.Controls.Canvas.SetLeft(text, shape.X);
                        Avalonia.Controls.Canvas.SetTop(text, shape.Y);
                        // Rotation is rebuilt after the move so the pivot follows the new
                        // position.
                        render.BaseRotate(text, shape);
                        // Clearing fixed Width and Height set by a resize lets the text go back to
                        // its natural size after a content change.
                        if (!double.IsNaN(text.Height))
                        {
                            text.Height = double.NaN;
                            text.Width = double.NaN;
                        }
                    }
                }

            }

            /// <summary>
            /// Hub marker as an ellipse of the model size; a size of zero or less leaves that
            /// dimension unset.
            /// </summary>
            public object CreateUIElement(HubShape shape)
            {
                var widget = new Avalonia.Controls.Shapes.Ellipse() { DataContext = shape };
                shape.Visual = widget;
                render.SetStroke(widget, shape);
                render.SetFill(widget, shape);
                if (shape.Width > 0)
                {
                    widget.Width = shape.Width + Arranged;
                }
                if (shape.Height > 0)
                {
                    widget.Height = shape.Height + Arranged;
                }
                return widget;
            }

            /// <summary>
            /// Hubs are handled only in Map, Insert and Update; the Rotate branch is empty and
            /// there is no Move, Size or SizeGroup branch, so those requests leave the hub
            /// unchanged.
            /// </summary>
            public void Visit(HubShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    // The cast holds because the hub builder always returns an Ellipse.
                    var widget = (Avalonia.Controls.Shapes.Ellipse)CreateUIElement(shape);
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    // An unrotated hub needs no transform; BaseRotate is only called when there is
                    // an angle to apply.
                    if (shape.Angle != 0)
                    {
                        render.BaseRotate(widget, shape);
                    }
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Ellipse widget)
                    {
                        // Update places the hub at its committed X and Y; during a drag
                        // Render.HubsUpdate can show tempx and tempy instead.
                        Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                        Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                        render.SetStroke(widget, shape);
                        render.SetFill(widget, shape);
                    }
                }
            }

            /// <summary>
            /// Images have no visual on this canvas; every mode throws NotSupportedException.
            /// </summary>
            public void Visit(ImageShape shape, params object[] list)
            {
                throw new NotSupportedException();
            }

            public object CreateUIElement(ImageShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Lines have no detached form, so a line as grid cell or button content throws
            /// NotSupportedException.
            /// </summary>
            public object CreateUIElement(LineShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws a line as a Polyline when open or a filled Polygon when closed. The model
            /// points are absolute and are drawn relative to the model X and Y, which become the
            /// element's Left and Top. Update can swap the element type when the closed flag has
            /// changed.
            /// </summary>
            public void Visit(LineShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    InputElement elem = null;
                    // closed decides the element type, and only the Polygon gets a fill.
                    if (shape.closed)
                    {
                        var widget = new Avalonia.Controls.Shapes.Polygon() { DataContext = shape };
                        elem = widget;
                        shape.Visual = widget;
                        render.SetStroke(widget, shape);
                        render.SetFill(widget, shape);
                        widget.Points = new List<Avalonia.Point>();
                        // Example: a point (120, 80) on a line at (100, 50) is drawn at local
                        // (20.5, 30.5), which the element's Left and Top put back at (120.5, 80.5)
                        // on the canvas.
                        shape.points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                        if (mode == ApplyMode.Map)
                        {
                            render.canvas.Children.Add(widget);
                        }
                        else
                        {
                            var index = (int)list[1];
                            render.canvas.Children.Insert(index, widget);
                        }
                    }
                    else
                    {
                        var widget = new Avalonia.Controls.Shapes.Polyline() { DataContext = shape };
                        elem = widget;
                        shape.Visual = widget;
                        render.SetStroke(widget, shape);
                        widget.Points = new List<Avalonia.Point>();
                        shape.points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                        if (mode == ApplyMode.Map)
                        {
                            render.canvas.Children.Add(widget);
                        }
                        else
                        {
                            var index = (int)list[1];
                            render.canvas.Children.Insert(index, widget);
                        }
                    }
                    // Position and rotation are applied after the element is already on the
                    // canvas; elem is set by both branches above.
                    if (elem != null)
                    {
                        Avalonia.Controls.Canvas.SetLeft(elem, shape.X);
                        Avalonia.Controls.Canvas.SetTop(elem, shape.Y);
                        render.BaseRotate(elem, shape);
                    }
                }
                else if (mode == ApplyMode.Move)
                {
                    // Any InputElement is accepted, so open and closed lines move the same way
                    // through MoveShape.
                    if (render.ElementFromShape(shape) is InputElement widget)
                    {
                        MoveShape(shape, (Avalonia.Point)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                }
                else if (mode == ApplyMode.Rotate)
                {
                    // Like Move, rotation accepts either element type and shows the pending angle
                    // without changing the model.
                    if (render.ElementFromShape(shape) is InputElement widget)
                    {
                        RotateShape(shape, (int)list[1], widget);
                    }
                }
                else if (mode == ApplyMode.Update)
                {
                    InputElement elem = null;
                    // This swap runs only with a page set, because the replacement position is
                    // taken from page.Shapes.
                    if (shape.closed && render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline && render.Page != null)
                    {
                        // замена растворимого объекта загнутого в замкнутый
                        var oldindex = render.Page.Shapes.IndexOf(shape);
                        // The line switched from open to closed: a Polyline cannot be filled, so
                        // it is replaced by a Polygon at the shape's index in page.Shapes. Canvas
                        // order is taken to match that list.
                        render.canvas.Children.Remove(shape.Visual as Control);
                        var widget = new Avalonia.Controls.Shapes.Polygon() { DataContext = shape };
                        shape.Visual = widget;
                        render.SetStroke(widget, shape);
                        render.SetFill(widget, shape);
                        widget.Points = new List<Avalonia.Point>();
                        shape.points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                        render.canvas.Children.Insert(oldindex, widget);
                    }
                    // The reverse swap: a closed line that is open again turns its Polygon back
                    // into an unfilled Polyline at the same list index.
                    if (!shape.closed && render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polygon && render.Page != null)
                    {
                        // замена растворимого объекта разомкненного в незамкнутый
                        var oldindex = render.Page.Shapes.IndexOf(shape);
                        render.canvas.Children.Remove(shape.Visual as Control);
                        var widget = new Avalonia.Controls.Shapes.Polyline() { DataContext = shape };
                        shape.Visual = widget;
                        render.SetStroke(widget, shape);
                        widget.Points = new List<Avalonia.Point>();
                        shape.points.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                        render.canvas.Children.Insert(oldindex, widget);
                    }
                    // Обновление
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polyline pline)
                    {
                        elem = pline;
                        // The element is first put at the origin; the final Left and Top are set
                        // further down from the model.
                        Avalonia.Controls.Canvas.SetLeft(pline, 0);
                        Avalonia.Controls.Canvas.SetTop(pline, 0);
                        if (shape.closed)
                        {
                            // Scans every canvas child and replaces the one bound to this shape
                            // while keeping its z-index.
                            for (int j = 0; j < render.canvas.Children.Count; j++)
                            {
                                var child = render.canvas.Children[j] as InputElement;
                                if (child != null && ((Shape)child.DataContext) == shape)
                                {
                                    render.canvas.Children.Remove(pline);
                                    var pgon = new Avalonia.Controls.Shapes.Polygon() { DataContext = shape };
                                    render.SetStroke(pgon, shape);
                                    render.SetFill(pgon, shape);
                                    pgon.Points = new List<Avalonia.Point>();
                                    shape.points.ForEach(p => pgon.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                                    render.canvas.Children.Insert(j, pgon);
                                    shape.Visual = elem = pgon;
                                }
                            }
                        }
                        else
                        {
                            // An open line that is still a Polyline has its points and stroke
                            // refreshed in place, relative to the model position.
                            pline.Points = new List<Avalonia.Point>();
                            shape.points.ForEach(p => pline.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                            render.SetStroke(pline, shape);
                        }
                    }
                    else if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polygon pgon)
                    {
                        // The Polygon branch mirrors the Polyline one: a closed line is refreshed
                        // in place, an opened one is replaced by a Polyline.
                        elem = pgon;
                        Avalonia.Controls.Canvas.SetLeft(pgon, 0);
                        Avalonia.Controls.Canvas.SetTop(pgon, 0);
                        if (!shape.closed)
                        {
                            for (int j = 0; j < render.canvas.Children.Count; j++)                                
                            {
                                var child = render.canvas.Children[j] as InputElement;
                                if (child != null && ((Shape)child.DataContext) == shape)
                                {
                                    render.canvas.Children.Remove(pgon);
                                    pline = new Avalonia.Controls.Shapes.Polyline() { DataContext = shape };
                                    render.SetStroke(pline, shape);
                                    pline.Points = new List<Avalonia.Point>();
                                    shape.points.ForEach(p => pline.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                                    render.canvas.Children.Insert(j, pline);
                                    shape.Visual = elem = pline;
                                }
                            }
                        }
                        else
                        {
                            // A closed line that is still a Polygon has its points refreshed in
                            // place and both stroke and fill re-read from the model.
                            pgon.Points = new List<Avalonia.Point>();
                            shape.points.ForEach(p => pgon.Points.Add(new Avalonia.Point(p.x + 0.5 - shape.X, p.y + 0.5 - shape.Y)));
                            render.SetStroke(pgon, shape);
                            render.SetFill(pgon, shape);
                        }
                    }
                    // отрисовка шейпов содержащих точки для составления ломаных
                    if (elem != null)
                    {                       
                        // Position and rotation are applied after any replacement, and child point
                        // shapes are refreshed after their parent line.
                        Avalonia.Controls.Canvas.SetLeft(elem, shape.X);
                        // Example: a line whose model moved to (150, 60) gets Left 150 and Top 60,
                        // and its relative points are already measured from that position.
                        Avalonia.Controls.Canvas.SetTop(elem, shape.Y);
                        render.BaseRotate(elem, shape);
                        shape.Childs?.ForEach(child => child.Apply(this, ApplyMode.Update));
                    }
                }
            }

            /// <summary>
            /// Grids have no detached form, so a grid cannot be the content of another grid cell or
            /// of a button.
            /// </summary>
            public object CreateUIElement(GridShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Builds an Avalonia Grid whose tracks come from the model's Columns and Rows, with
            /// one Border per cell holding the cell's shape. Only Map, Insert and Move are handled;
            /// any other mode leaves the grid unchanged.
            /// </summary>
            public void Visit(GridShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                Avalonia.Controls.Grid widget;
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    // The pen colours every cell border and the fill paints the grid background,
                    // so Map rejects a grid missing either with ArgumentException.
                    if (shape.Pen == null)  // Лишняя проверка
                    {
                        throw new ArgumentException();
                    }
                    if (shape.Fill == null)
                    {
                        throw new ArgumentException();
                    }
                    widget = new Avalonia.Controls.Grid()
                    {
                        DataContext = shape,
                        Background = new SolidColorBrush(Helper.ToSys(shape.Fill.Color)),
                        Width = shape.Width + Arranged,
                        Height = shape.Height + Arranged
                    };
                    shape.Visual = widget;
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    // Columns and rows are defined before cells are placed, so SetColumn and
                    // SetRow point at tracks that exist.
                    shape.Columns.ForEach(col => widget.ColumnDefinitions.Add(new ColumnDefinition()
                    {
                        Width = MakeLength(col.Width.GridUnitType, col.Width.Value)
                    }));
                    shape.Rows.ForEach(row => widget.RowDefinitions.Add(new RowDefinition()
                    {
                        Height = MakeLength(row.Height.GridUnitType, row.Height.Value)
                    }));
                    // Cells is indexed [column, row]: the first dimension feeds SetColumn and the
                    // second SetRow, so its sizes are expected to match the column and row counts.
                    for (var x = 0; x < shape.Cells.GetLength(0); x++)
                    {
                        for (var y = 0; y < shape.Cells.GetLength(1); y++)
                        {
                            var cell = shape.Cells[x, y];
                            var holder = new Avalonia.Controls.Border()
                            {
                                Padding = new Avalonia.Thickness(cell.Padding.Left, cell.Padding.Top, cell.Padding.Right, cell.Padding.Bottom),
                                BorderBrush = new SolidColorBrush(Helper.ToSys(shape.Pen.Color)),
                                BorderThickness = new Avalonia.Thickness(x == 0 ? 1 : 0, y == 0 ? 1 : 0, 1, 1)
                            };
                            Avalonia.Controls.Grid.SetColumn(holder, x);
                            Avalonia.Controls.Grid.SetRow(holder, y);
                            widget.Children.Add(holder);
                            // A cell without Shape content keeps an empty Border. Of the builders
                            // here, those for rectangles, ellipses, texts, hubs and inversion
                            // markers return an element, and the others throw
                            // NotSupportedException.
                            if (cell.Content is Shape sh)
                            {
                                // Cell content is built with CreateUIElement, which is not placed
                                // on the canvas; it becomes the Border's child instead.
                                var control = (InputElement)sh.CreateUIElement(this) ??
                                              throw new Exception("ApplyGrid error");
                                holder.Child = control as Control;
                                // The cell's alignment positions the content inside its Border;
                                // any unlisted value stretches it to fill the cell.
                                control.HorizontalAlignment = Render.ToHorizontalAligment(cell.HorzAlignment);
                                control.VerticalAlignment = Render.ToVerticalAligment(cell.VertAlignment);
                            }
                        }
                    }
                    if (mode == ApplyMode.Map)
                    {
                        // The grid is added before it is measured, so the measured size is taken
                        // with the grid already in the canvas.
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                    // The grid is measured after it is built and its natural size is written back
                    // into the model, which changes Width and Height from the values used above.
                    widget.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
                    widget.Arrange(new Avalonia.Rect(widget.DesiredSize));
                    shape.Width = widget.Bounds.Width;
                    shape.Height = widget.Bounds.Height;
                }
                else if (mode == ApplyMode.Move)
                {
                    // Move only previews the offset; the model X and Y are kept.
                    var p = (Avalonia.Point)list[1];
                    var widget2 = render.ElementFromShape(shape) as Avalonia.Controls.Grid;
                    Avalonia.Controls.Canvas.SetLeft(widget2, shape.X + p.X);
                    Avalonia.Controls.Canvas.SetTop(widget2, shape.Y + p.Y);
                }
            }

            private GridLength MakeLength(GridUnitType type, double value)
            {
                switch (type)
                {
                    // Auto and Star ignore the model value; Auto ignores its number, and Star uses
                    // a fixed weight of 10, so all star tracks share space equally.
                    case GridUnitType.Auto: return new GridLength(10, Avalonia.Controls.GridUnitType.Auto);
                    case GridUnitType.Star: return new GridLength(10, Avalonia.Controls.GridUnitType.Star);
                    // Any other unit type is a fixed pixel length taken from the model: a value of
                    // 80 gives an 80 px track.
                    default: return new GridLength(value);
                }
            }

            private Avalonia.Thickness MakePadding(Thickness thickness)
            {
                return new Avalonia.Thickness(thickness.Left, thickness.Top, thickness.Right, thickness.Bottom);
            }

            /// <summary>
            /// Arcs have no detached form, so an arc as grid cell or button content throws
            /// NotSupportedException.
            /// </summary>
            public object CreateUIElement(ArcShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws an arc as a Path with one figure: a start point, an elliptical arc to the end
            /// point, and a straight line back when closed. Move and Size throw
            /// NotSupportedException, and Update only re-places the path.
            /// </summary>
            public void Visit(ArcShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    var widget = new Avalonia.Controls.Shapes.Path() { DataContext = shape };
                    shape.Visual = widget;
                    render.SetStroke(widget, shape);
                    // Without IsFilled no fill is set, so only the stroke is drawn.
                    if (shape.IsFilled)
                    {
                        render.SetFill(widget, shape);
                    }
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);

                    PathGeometry geometry = new PathGeometry();
                    // Radii are half the shape's size. Begin and end points are used as given,
                    // relative to the path's Left and Top.
                    ArcSegment arc = new ArcSegment() { Point = new Avalonia.Point(shape.EndPoint.x, shape.EndPoint.y), Size = new Avalonia.Size(shape.Width / 2, shape.Height / 2), IsLargeArc = shape.IsLargeArc, SweepDirection = SweepDirection.CounterClockwise };
                    // Example: a shape 80 x 40 gives an arc on an ellipse with radii 40 and 20,
                    // swept counter-clockwise from BeginPoint to EndPoint.
                    PathFigure figure = new PathFigure() { StartPoint = new Avalonia.Point(shape.BeginPoint.x, shape.BeginPoint.y) };
                    // The segments are added only when the figure has a segment collection;
                    // without one the figure has just its start point.
                    if (figure.Segments != null)
                    {
                        figure.Segments.Add(arc);

                        // A closed arc gets a straight segment back to its start point, so it is
                        // drawn as a chord shape.
                        if (shape.IsClosed)
                        {
                            LineSegment closingLine = new LineSegment() { Point = new Avalonia.Point(shape.BeginPoint.x, shape.BeginPoint.y) };
                            figure.Segments.Add(closingLine);
                        }
                    }
                    geometry.Figures.Add(figure);

                    widget.Data = geometry;

                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                }
                else if (mode == ApplyMode.Move)
                {
                    throw new NotSupportedException();
                }
                else if (mode == ApplyMode.Size)
                {
                    throw new NotSupportedException();
                }
                else if (mode == ApplyMode.Update)
                {
                    // Update only re-places the path at the model position; the geometry, stroke
                    // and fill are not rebuilt, so changes to points or style need a new Map.
                    var widget = render.ElementFromShape(shape) as Avalonia.Controls.Shapes.Path;
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                }
            }

            /// <summary>
            /// Buttons have no detached form, so a button cannot be grid cell content or the
            /// content of another button.
            /// </summary>
            public object CreateUIElement(ButtonWidget shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws a button widget as an Avalonia Button styled from the model's fill, pen,
            /// padding and border thickness, with an optional content shape built detached. Move
            /// and Size only preview; Update commits the model's position, size and colours and
            /// refreshes the content.
            /// </summary>
            public void Visit(ButtonWidget shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                Avalonia.Controls.Button widget;
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }

                    widget = new Avalonia.Controls.Button()
                    {
                        DataContext = shape,
                        Padding = new Avalonia.Thickness(shape.Padding.Left, shape.Padding.Top, shape.Padding.Right, shape.Padding.Bottom),
                        Background = new SolidColorBrush(Helper.ToSys(shape.Fill.Color)),
                        BorderBrush = new SolidColorBrush(Helper.ToSys(shape.Pen.Color)),
                        BorderThickness = new Avalonia.Thickness(shape.Thickness.Left, shape.Thickness.Top, shape.Thickness.Right, shape.Thickness.Bottom)
                    };
                    shape.Visual = widget;

                    if (shape.Content != null)
                    {
                        // Content is built with CreateUIElement, so only types whose builder
                        // returns an element can be used; a null result throws.
                        var control = (InputElement)shape.Content.CreateUIElement(this) ??
                                      throw new Exception("ApplyGrid error");
                        widget.Content = control;
                    }
                    if (shape.Width > 0)
                    {
                        widget.Width = shape.Width + Arranged;
                    }
                    if (shape.Height > 0)
                    {
                        widget.Height = shape.Height + Arranged;
                    }
                    // Only when neither size is set is the button measured at its natural size and
                    // that size written to the model.
                    if (shape.Width == 0 && shape.Height == 0)
                    {
                        // If only one of Width and Height is zero, the other is set and nothing is
                        // measured or written back.
                        widget.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
                        widget.Arrange(new Avalonia.Rect(widget.DesiredSize));
                        // Example: a button declared 0 x 0 whose measured size is 64 x 28 stores
                        // 64 and 28 in the model, and later Updates size it 65 x 29.
                        shape.Width = widget.Bounds.Width;
                        shape.Height = widget.Bounds.Height;
                    }
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }

                }
                else if (mode == ApplyMode.Move)
                {
                    var p = (Avalonia.Point)list[1];
                    var widget2 = render.ElementFromShape(shape) as Avalonia.Controls.Button;
                    Avalonia.Controls.Canvas.SetLeft(widget2, shape.X + p.X);
                    Avalonia.Controls.Canvas.SetTop(widget2, shape.Y + p.Y);
                }
                else if (mode == ApplyMode.Size)
                {
                    var bound = (Rect)list[1];
                    // Size places and sizes the button from the bound but applies no rotation,
                    // unlike the rectangle helper.
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Button widget2)
                    {
                        Avalonia.Controls.Canvas.SetLeft(widget2, bound.X);
                        Avalonia.Controls.Canvas.SetTop(widget2, bound.Y);
                        widget2.Width = bound.Width + Arranged;
                        widget2.Height = bound.Height + Arranged;
                    }
                }
                else if (mode == ApplyMode.Update)
                {
                    var widget2 = render.ElementFromShape(shape) as Avalonia.Controls.Button;
                    if (widget2 != null)
                    {
                        Avalonia.Controls.Canvas.SetLeft(widget2, shape.X);
                        Avalonia.Controls.Canvas.SetTop(widget2, shape.Y);
                        // Width and Height are always written here, so a button measured at Map
                        // keeps its stored size from then on.
                        widget2.Width = shape.Width + Arranged;
                        widget2.Height = shape.Height + Arranged;
                        widget2.Background = new SolidColorBrush(Helper.ToSys(shape.Fill.Color));
                        widget2.BorderBrush = new SolidColorBrush(Helper.ToSys(shape.Pen.Color));
                        if (shape.Content != null)
                        {
                            // The content is refreshed through the visitor for its own type, after
                            // the button itself.
                            shape.Content.Apply(this, ApplyMode.Update);
                        }
                    }
                }
            }

            /// <summary>
            /// Jump markers have no detached form, so as grid cell or button content they throw
            /// NotSupportedException.
            /// </summary>
            public object CreateUIElement(JumpDstShape shape)
            {
                throw new NotSupportedException();
            }

            public object CreateUIElement(JumpSrcShape shape)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Draws a jump destination marker as a Polygon made from the page's shared outline
            /// shifted by the shape's X and Y, with the element itself left at the canvas origin.
            /// The Size and Rotate branches do nothing; Update redraws, restyles and refreshes
            /// attached labels.
            /// </summary>
            public void Visit(JumpDstShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    var widget = new Avalonia.Controls.Shapes.Polygon() { DataContext = shape };
                    shape.Visual = widget;
                    render.SetStroke(widget, shape);
                    render.SetFill(widget, shape);
                    // A list is created when the new Polygon has none, so the points below always
                    // have somewhere to go.
                    if (widget.Points == null)
                    {
                        widget.Points = new List<Avalonia.Point>();
                    }
                    // The polygon is built from the page's shared marker outline moved by the
                    // shape's position. With no page it gets no points.
                    render.page?.Drawing.JumpDstPonts.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 + shape.X, p.y + 0.5 + shape.Y)));
                    if (shape.Angle != 0)
                    {
                        // The points already hold the position, so the element stays at the
                        // canvas origin and turns about the pin where the shape is.
                        render.BaseRotate(widget, shape);
                        // Setting the origin after BaseRotate overrides its (0, 0) reset and
                        // shifts the pivot by X and Y; a marker at (200, 100) with pin (5, 5)
                        // turns about canvas point (205, 105).
                        widget.RenderTransformOrigin = new RelativePoint(shape.X, shape.Y, RelativeUnit.Absolute);
                    }
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }

                }
                else if (mode == ApplyMode.Move)
                {
                    var p = (Avalonia.Point)list[1];
                    // Example: an outline point (4, -2) on a marker at (200, 100) dragged by (10,
                    // 5) is drawn at (214.5, 103.5).
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polygon widget)
                    {
                        widget.Points = new List<Avalonia.Point>();
                        // While dragging, the outline is moved by the delta on top of the model
                        // position; the model is not changed.
                        render.page?.Drawing.JumpDstPonts.ForEach(pt => widget.Points.Add(new Avalonia.Point(pt.x + p.X + 0.5 + shape.X, pt.y + p.Y + 0.5 + shape.Y)));
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    // нет
                }
                else if (mode == ApplyMode.Rotate)
                {
                    // нет
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polygon widget)
                    {
                        widget.Points = new List<Avalonia.Point>();
                        // Update redraws from the committed model position, dropping any drag
                        // offset shown by Move.
                        render.page?.Drawing.JumpDstPonts.ForEach(pt => widget.Points.Add(new Avalonia.Point(pt.x + 0.5 + shape.X, pt.y + 0.5 + shape.Y)));
                        render.SetStroke(widget, shape);
                        render.SetFill(widget, shape);
                        // Attached children, such as the label positioned above the marker, are
                        // refreshed after the marker because their placement reads its Y.
                        shape.Childs?.ForEach(child => child.Apply(this, ApplyMode.Update));
                    }
                }
            }

            /// <summary>
            /// Same scheme as the destination marker, built from the page's source outline instead.
            /// </summary>
            public void Visit(JumpSrcShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    var widget = new Avalonia.Controls.Shapes.Polygon()
                    {
                        DataContext = shape,
                        Points = new List<Avalonia.Point>()
                    };
                    shape.Visual = widget;
                    render.SetStroke(widget, shape);
                    render.SetFill(widget, shape);
                    // With no page set the marker gets no points and draws nothing.
                    render.page?.Drawing.JumpSrcPonts.ForEach(p => widget.Points.Add(new Avalonia.Point(p.x + 0.5 + shape.X, p.y + 0.5 + shape.Y)));
                    if (shape.Angle != 0)
                    {
                        // The points already hold the position, so the element stays at the
                        // canvas origin and turns about the pin where the shape is.
                        render.BaseRotate(widget, shape);
                        widget.RenderTransformOrigin = new RelativePoint(shape.X, shape.Y, RelativeUnit.Absolute);
                    }
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }

                }
                else if (mode == ApplyMode.Move)
                {
                    var p = (Avalonia.Point)list[1];
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polygon widget)
                    {
                        widget.Points = new List<Avalonia.Point>();
                        // The drag offset is added on top of the model position, as for the
                        // destination marker; the model is not changed.
                        render.page?.Drawing.JumpSrcPonts.ForEach(pt => widget.Points.Add(new Avalonia.Point(pt.x + p.X + 0.5 + shape.X, pt.y + p.Y + 0.5 + shape.Y)));
                    }
                }
                else if (mode == ApplyMode.Size)
                {
                    // нет
                }
                else if (mode == ApplyMode.Rotate)
                {
                    // нет
                }
                else if (mode == ApplyMode.Update)
                {
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Polygon widget)
                    {
                        // Clear assumes the polygon already has a points list; Map creates one, so
                        // a mapped marker always has it.
                        widget.Points.Clear();
                        render.page?.Drawing.JumpSrcPonts.ForEach(pt => widget.Points.Add(new Avalonia.Point(pt.x + 0.5 + shape.X, pt.y + 0.5 + shape.Y)));
                        render.SetStroke(widget, shape);
                        render.SetFill(widget, shape);
                        // Children are refreshed after the marker's points and style, so they see
                        // the marker's current state.
                        shape.Childs?.ForEach(child => child.Apply(this, ApplyMode.Update));
                    }
                }
            }

            /// <summary>
            /// Draws an inversion marker as an ellipse. Render.InversionOn and InversionOff add and
            /// remove it, and Render.InversionUpdate moves it. Here Map builds it, Update only
            /// re-places it, and the Rotate branch does nothing.
            /// </summary>
            public void Visit(InvShape shape, params object[] list)
            {
                var mode = (ApplyMode)list[0];
                if (mode == ApplyMode.Map || mode == ApplyMode.Insert)
                {
                    if (shape.Grid != null)
                    {
                        return;
                    }
                    // The cast holds because the InvShape builder always returns an Ellipse.
                    var widget = (Avalonia.Controls.Shapes.Ellipse)CreateUIElement(shape);
                    Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                    Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    // An unrotated marker gets no transform; BaseRotate runs only when there is an
                    // angle.
                    if (shape.Angle != 0)
                    {
                        render.BaseRotate(widget, shape);
                    }
                    if (mode == ApplyMode.Map)
                    {
                        render.canvas.Children.Add(widget);
                    }
                    else
                    {
                        var index = (int)list[1];
                        render.canvas.Children.Insert(index, widget);
                    }
                }
                else if (mode == ApplyMode.Rotate)
                {
                }
                else if (mode == ApplyMode.Update)
                {
                    // An inversion marker only follows its position; its stroke and fill are not
                    // refreshed here.
                    if (render.ElementFromShape(shape) is Avalonia.Controls.Shapes.Ellipse widget)
                    {
                        Avalonia.Controls.Canvas.SetLeft(widget, shape.X);
                        Avalonia.Controls.Canvas.SetTop(widget, shape.Y);
                    }
                }
            }

            /// <summary>
            /// Builds the inversion ellipse with stroke, fill and model size; Visit places it on
            /// the canvas. A size of zero or less leaves that dimension unset.
            /// </summary>
            public object CreateUIElement(InvShape shape)
            {
                var widget = new Avalonia.Controls.Shapes.Ellipse() { DataContext = shape };
                shape.Visual = widget;
                render.SetStroke(widget, shape);
                render.SetFill(widget, shape);
                if (shape.Width > 0)
                {
                    widget.Width = shape.Width + Arranged;
                }
                if (shape.Height > 0)
                {
                    widget.Height = shape.Height + Arranged;
                }
                return widget;
            }
        }
    }

}
