/*
 * Creates and edits text shapes through one TextBox laid over the canvas. On press, GetMode either
 * opens an existing selectable TextShape for editing, hiding the rendered shape and loading its
 * text and font into the box, or returns Draw. When it returns Draw, the Draw calls place and size
 * the box for new text. inProcess and editingShape carry the edit between calls until Finish
 * commits it. Finish turns empty text into a delete, changed text into an update, and new text
 * into a new shape. Size reshapes the open box from its anchors, and the Move and Size overrides
 * keep text positioned when it moves with its parent or group.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Media;
using Drawio.Shapes;
using System;
using System.Linq;
using Shape = Drawio.Shape;

namespace Drawio.Tools
{
    internal sealed class TextTool : Tool
    {
        private double startX;
        private double startY;
        /// <summary>
        /// The TextBox passed in, reused for every edit. Its visibility shows whether an edit is
        /// open.
        /// </summary>
        private readonly TextBox charact;
        /// <summary>
        /// True from the end of a new-text drag, or from opening an existing shape, until Finish
        /// commits.
        /// </summary>
        private bool inProcess;
        private string text;
        /// <summary>
        /// Null while new text is being written. Otherwise it holds the existing shape being
        /// edited, which stays hidden until Finish.
        /// </summary>
        private TextShape editingShape;
        /// <summary>
        /// The box bounds captured at the start of a resize; every Resume step measures from these.
        /// </summary>
        private Rect sizeRect;

        public TextTool(Driver driver, TextBox editBox, double fontSize, string fontName)
            : base(driver)
        {
            charact = editBox ?? throw new ArgumentNullException(nameof(editBox));
            charact.Cursor = new Cursor(StandardCursorType.Hand);
            charact.Background = new SolidColorBrush(Avalonia.Media.Colors.White);
            // The default box is 20 by 5 grid steps, so with GridStep 10 it is 200x50.
            charact.Width = editor.GridStep * 20;
            charact.Height = editor.GridStep * 5;
            charact.FontSize = fontSize;
            charact.FontFamily = FontFamily.Parse(fontName);
        }
        public override Cursor Cursor => Resource.CrText;
        public override Type ShapeType => typeof(TextShape);
        public override DrawTool DrawTool => DrawTool.Text;

        public override void CursorOver(double x, double y)
        {
            // Manage cursor image
            Shape shape = render.GetShapeFromPoint(x, y);
            if (shape != null && shape.Selectable && shape is TextShape)
                canvas.Cursor = new Cursor(StandardCursorType.Ibeam);
            else if (inProcess)
                canvas.Cursor = new Cursor(StandardCursorType.Ibeam);
            else
                canvas.Cursor = Cursor;
        }
        /// <summary>
        /// The marker selection is cleared first, so an open edit never shows stale anchors.
        /// </summary>
        public override EditMode GetMode(double x, double y)
        {
            marker.UnselectAll();
            // Manage Click 
            Shape shape = render.GetShapeFromPoint(x, y); // Get Shape for edit
            if (shape != null)
            {
                TextShape textShape = shape as TextShape;
                if (textShape != null && textShape.Selectable)
                {
                    // Edit present text
                    render.HideShape(textShape);
                    charact.Text = textShape.text;
                    if (textShape.font.Style.HasFlag(FontStyles.Bold))
                        charact.FontWeight = Avalonia.Media.FontWeight.Bold;
                    else
                        charact.FontWeight = Avalonia.Media.FontWeight.Normal;
                    if (textShape.font.Style.HasFlag(FontStyles.Italic))
                        charact.FontStyle = FontStyle.Italic;
                    else
                        charact.FontStyle = FontStyle.Normal;
                    charact.FontSize = textShape.font.Size;
                    charact.FontFamily = new FontFamily(textShape.font.Face);
                    charact.Foreground = new SolidColorBrush(Helper.ToSys(textShape.font.Foreground));
                    Rect bound = render.GetActialBoundPosition(shape);
                    // The box is placed slightly up and left of the shape's actual bound.
                    Canvas.SetLeft(charact, bound.Left - 4);
                    Canvas.SetTop(charact, bound.Top - 2);
                    // Focus runs while the box is still hidden, so any text already in it gets
                    // fully selected.
                    if (!charact.IsVisible)
                    {
                        Focus();
                        charact.IsVisible = true;
                    }
                    editingShape = textShape;
                    inProcess = true;
                    // Returning None means the press opens the edit and starts no drag.
                    return EditMode.None;
                }
            }
            return EditMode.Draw;
        }
        /// <summary>
        /// The box takes the editor's active font at Start, so new text uses the current font
        /// settings.
        /// </summary>
        public override void Draw(DrawState state, double x, double y)
        {
            if (state == DrawState.Start)
            {
                startX = x;
                startY = y;
                Canvas.SetLeft(charact, x);
                Canvas.SetTop(charact, y);
                Font font = editor.ActiveFont;
                charact.FontFamily = new FontFamily(font.Face);
                charact.FontSize = font.Size;
                charact.Foreground = new SolidColorBrush(Helper.ToSys(font.Foreground));
                if (font.Style.HasFlag(FontStyles.Bold))
                    charact.FontWeight = Avalonia.Media.FontWeight.Bold;
                else
                    charact.FontWeight = Avalonia.Media.FontWeight.Normal;
                if (font.Style.HasFlag(FontStyles.Italic))
                    charact.FontStyle = FontStyle.Italic;
                else
                    charact.FontStyle = FontStyle.Normal;
                charact.IsVisible = true;
                canvas.Cursor = new Cursor(StandardCursorType.Cross);
                // Clearing editingShape makes Finish create a new shape instead of updating one.
                editingShape = null;
            }
            else if (state == DrawState.Resume)
            {
                Rect rect = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
                Canvas.SetLeft(charact, rect.X);
                Canvas.SetTop(charact, rect.Y);
                charact.Width = rect.Width + Tool.Arranged;
                charact.Height = rect.Height + Tool.Arranged;
            }
            else if (state == DrawState.Stop)
            {
                inProcess = true;
                // A drag smaller than one grid step in either direction falls back to the default
                // size. For example, with GridStep 10, a 4x30 drag becomes 200x50.
                if (charact.Width < editor.GridStep || charact.Height < editor.GridStep)
                {
                    charact.Width = editor.GridStep * 20;
                    charact.Height = editor.GridStep * 5;
                }
            }
        }
        public override void Move(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        {
            switch (state)
            {
                case DrawState.Start:
                    base.Move(state, shape, dx, dy, rawx, rawy);
                    break;
                case DrawState.Resume:
                    // Children are moved first by their own tools, using the raw offsets.
                    shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, rawx, rawy));
                    // With more than one shape selected, the snapped dx and dy are used so the
                    // group moves together. A single shape follows the raw offsets.
                    if (editor.Selected.Count() > 1)
                    {
                        render.Move(shape, dx, dy);
                        marker.Move(shape, dx, dy);
                    }
                    else
                    {
                        render.Move(shape, rawx, rawy);
                        marker.Move(shape, rawx, rawy);
                    }
                    break;
                case DrawState.Stop:
                    break;
            }
        }
        public override void MoveFromGroup(DrawState state, Shape shape, double dx, double dy, double rawx, double rawy)
        {
            // Inside a group, children get the same dx and dy as the text shape itself.
            shape.Childs?.ForEach(c => driver.ToolFor(c).MoveFromParent(state, c, dx, dy));
            render.Move(shape, dx, dy);
        }
        public override void SizeFromParent(DrawState state, Shape shape, Rect bound, int id)
        {
            // Only text attached to a JackShape follows its parent's size. Any other parent leaves
            // the text unchanged.
            if (shape is TextShape textShape && textShape.Parent is JackShape)
            {
                Rect newBound = textShape.GetSizeFromParent(bound);
                render.Size(shape, newBound);
            }
        }
        public override void SizeFromGroup(DrawState state, Shape shape, System.Collections.Generic.List<Rect> bounds, int id, _Point offset, Rect oldBound, _Point center, _Point org)
        {
            // The last bound in the list is taken as the parent bound. The rect appended after it
            // uses only the computed position and keeps the shape's current width and height.
            Rect childSize = shape.CalculateSizeFromBound(bounds[bounds.Count - 1], id, oldBound, offset.x, offset.y, true);
            bounds.Add(new Rect(childSize.X, childSize.Y, shape.Width, shape.Height));
            render.SizeFromGroup(shape, bounds);
        }
        /// <summary>
        /// Text is selected only while the box is still hidden, which is the case when GetMode
        /// opens an existing shape.
        /// </summary>
        public override void Focus()
        {
            charact.Focus();
            if (!charact.IsVisible)
            {
                int size = charact.Text.Length;
                if (size > 0)
                {
                    charact.SelectionStart = 0;
                    charact.SelectionEnd = size;
                }
            }
        }
        /// <summary>
        /// Text ignores rotation passed down from a parent.
        /// </summary>
        public override void RotateFromParent(DrawState state, Shape shape, int angle)
        { }
        /// <summary>
        /// Returns true when an open edit was closed. Returns false when no edit is open, or when
        /// the point hits a size anchor.
        /// </summary>
        public override bool Finish(double x, double y)
        {
            if (inProcess)
            {
                // A press on a size anchor keeps the edit open, so the box can be resized.
                if (marker.HitAnchor(x, y) == EditMode.Size)
                    return false;
                marker.UnselectAll();
                inProcess = false;
                charact.IsVisible = false;
                text = charact.Text;
                charact.Text = string.Empty;
                // Empty text on an existing shape deletes that shape. Empty text on a new box
                // creates nothing.
                if (string.IsNullOrEmpty(text))
                {
                    if (editingShape != null)
                    {
                        editor.SelectShape(editingShape);
                        editor.Delete();
                    }
                    return true;
                }
                if (editingShape != null)
                {
                    // Text is updated only when it actually changed. TextMeter wraps
                    // render.GetTextSize so the editor can measure the new text.
                    if (!editingShape.text.Equals(text))
                        editor.UpdateText(editingShape, text, new TextMeter(render.GetTextSize));
                }
                else
                    editor.DrawText(Canvas.GetLeft(charact) + charact.BorderThickness.Left, Canvas.GetTop(charact) + charact.BorderThickness.Top, text);
                if (editingShape != null)
                    render.ShowShape(editingShape);
                text = string.Empty;
                editingShape = null;
                return true;
            }
            editor.Unselect();
            return false;
        }
        /// <summary>
        /// The anchor id picks the corner; the N, E, S and W ids leave the box unchanged. Width and
        /// height never drop below one grid step.
        /// </summary>
        public override void Size(DrawState state, Shape shape, int id, double dx, double dy, double x, double y)
        {
            // Size returns early unless IsControlChanging is true.
            if (!IsControlChanging)
                return;
            switch (state)
            {
                case DrawState.Start:
                    sizeRect = new Rect(Canvas.GetLeft(charact), Canvas.GetTop(charact), charact.Width, charact.Height);
                    break;
                case DrawState.Resume:
                    switch (id)
                    {
                        case 0: // NW
                            // The left edge stops one grid step short of the right edge. For
                            // example, with X 100, Width 200, GridStep 10 and dx 250, left becomes
                            // min(290, 350) = 290 and width becomes max(10, -50) = 10.
                            Canvas.SetLeft(charact, Math.Min(sizeRect.X + sizeRect.Width - editor.GridStep, sizeRect.X + dx));
                            charact.Width = Math.Max(editor.GridStep, sizeRect.Width - dx);
                            Canvas.SetTop(charact, Math.Min(sizeRect.Y + sizeRect.Height - editor.GridStep, sizeRect.Y + dy));
                            charact.Height = Math.Max(editor.GridStep, sizeRect.Height - dy);
                            break;
                        case 1: // N
                            break;
                        case 2: // NE
                            Canvas.SetTop(charact, Math.Min(sizeRect.Y + sizeRect.Height - editor.GridStep, sizeRect.Y + dy));
                            charact.Height = Math.Max(editor.GridStep, sizeRect.Height - dy);
                            charact.Width = Math.Max(editor.GridStep, sizeRect.Width + dx);
                            break;
                        case 3: // E
                            break;
                        case 4: // SE
                            charact.Width = Math.Max(editor.GridStep, sizeRect.Width + dx);
                            charact.Height = Math.Max(editor.GridStep, sizeRect.Height + dy);
                            break;
                        case 5: // S
                            break;
                        case 6: // SW
                            // The SW corner moves the left edge and the bottom, so the top stays
                            // where it was.
                            Canvas.SetLeft(charact, Math.Min(sizeRect.X + sizeRect.Width - editor.GridStep, sizeRect.X + dx));
                            charact.Width = Math.Max(editor.GridStep, sizeRect.Width - dx);
                            charact.Height = Math.Max(editor.GridStep, sizeRect.Height + dy);
                            break;
                        case 7: // W
                            break;
                    }
                    break;
                case DrawState.Stop:
                    break;
            }
        }
    }
}
