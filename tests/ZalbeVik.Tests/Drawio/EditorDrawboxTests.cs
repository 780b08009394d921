/*
 * Headless Avalonia tests that put a Drawbox in a shown window, attach a DrawingEditor over a
 * one-page drawing, and then check both the model shapes and the controls drawn for them. Input
 * reaches the box either through its Driver (mouse and key calls in page coordinates) or through
 * the window's simulated pointer, and many checks call the editor directly. Drag and Settle keep
 * input, layout, queued dispatcher jobs and rendering in step. Each Undo or Redo count in a test
 * equals the number of commands the preceding actions recorded, so the counts also show which
 * gestures record one step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.VisualTree;
using Drawio;
using Drawio.Shapes;
using Xunit;

namespace ZalbeVik.Tests.Drawio
{
    /// <summary>
    /// The editor driven by the Drawbox's tools: the canvas follows do and undo.
    /// </summary>
    public class EditorDrawboxTests
    {
        /// <summary>
        /// Builds an 800×600 page in a 900×700 window and shows the window before the editor is
        /// attached, so the box already sits in a visual tree when it gets the drawing; returns the
        /// editor, the box and the page.
        /// </summary>
        private static (DrawingEditor, Drawbox, Page) Open()
        {
            var drawing = new Drawing(10);
            var page = new Page(drawing, 800, 600, "Page 1");
            drawing.Pages.Add(page);
            var editor = new DrawingEditor(drawing, 50);
            var box = new Drawbox();
            var window = new Window { Content = box, Width = 900, Height = 700 };
            window.Show();
            box.Editor = editor;
            return (editor, box, page);
        }

        /// <summary>
        /// A mouse drag; layout and rendering catch up before each step, as between real input
        /// events, so that hit tests see the shapes and handles just drawn.
        /// </summary>
        private static void Drag(Drawbox box, double x0, double y0, double x1, double y1)
        {
            var driver = box.Driver;
            Settle(box);
            driver.MouseDown(x0, y0);
            Settle(box);
            // The midpoint move gives the tools one intermediate position; for a drag from
            // (100,100) to (150,140) it lands at (125,120).
            driver.MouseMove((x0 + x1) / 2, (y0 + y1) / 2);
            Settle(box);
            driver.MouseMove(x1, y1);
            Settle(box);
            driver.MouseUp(x1, y1);
        }

        /// <summary>
        /// Layout runs first, then any queued dispatcher jobs, then one render tick; if the box has
        /// no window root, only the layout step is skipped.
        /// </summary>
        private static void Settle(Drawbox box)
        {
            (box.GetVisualRoot() as Window)?.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }

        /// <summary>
        /// One rectangle drawn, moved, nudged, resized and rotated, with undo and redo tracing
        /// every step back and forth on both the page and the canvas.
        /// </summary>
        [AvaloniaFact]
        public void DrawMoveNudgeAndUndoKeepTheCanvasInStep()
        {
            var (editor, box, page) = Open();
            var driver = box.Driver;

            driver.DrawTool = DrawTool.Rectangle;
            // Dragging from (100,100) to (150,140) gives a 50×40 rectangle at (100,100), with one
            // control for it on the image canvas.
            Drag(box, 100, 100, 150, 140);
            var rect = Assert.IsType<RectShape>(page.Shapes.Single());
            Assert.Equal((100.0, 100.0, 50.0, 40.0), (rect.X, rect.Y, rect.Width, rect.Height));
            Assert.Single(box.ImageCanvas.Children);

            driver.DrawTool = DrawTool.Select;
            editor.SelectShape(rect);
            // The press at (120,120) falls inside the rectangle, so the drag moves it by (30,30)
            // and it ends at (130,130).
            Drag(box, 120, 120, 150, 150);
            Assert.Equal((130.0, 130.0), (rect.X, rect.Y));

            // The Right arrow nudges the selected shape by one unit, from 130 to 131.
            driver.KeybrdDown(new KeyEventArgs { Key = Key.Right });
            Assert.Equal(131, rect.X);

            // The bottom-right handle resizes; the handle above the shape turns it (5° steps).
            Drag(box, rect.X + rect.Width, rect.Y + rect.Height, rect.X + rect.Width + 20, rect.Y + rect.Height + 10);
            // The corner handle at (201,170) was dragged by (20,10), so the rectangle grows from
            // 50×40 to 70×50.
            Assert.Equal((70.0, 50.0), (rect.Width, rect.Height));
            // The drag starts 20 above the top edge at the pin's x and ends to the right at the
            // pin's height, a quarter turn that lands on 90°.
            Drag(box, rect.X + rect.PinX, rect.Y - 20, rect.X + rect.Width + 40, rect.Y + rect.PinY);
            Assert.Equal(90, rect.Angle);
            // Two steps back undo the rotation and the resize; the nudge and the move are still in
            // place.
            editor.Undo(2);
            Assert.Equal((50.0, 40.0, 0.0), (rect.Width, rect.Height, rect.Angle));

            // Two more steps undo the nudge and the move, so the first undo count also shows that
            // each recorded exactly one command.
            editor.Undo(2);
            Assert.Equal((100.0, 100.0), (rect.X, rect.Y));
            editor.Undo(1);
            Assert.Empty(page.Shapes);
            Assert.Empty(box.ImageCanvas.Children);
            // Three redos replay the draw, the move and the nudge, in that order, ending at
            // (131,130).
            editor.Redo(3);
            Assert.Single(box.ImageCanvas.Children);
            Assert.Equal((131.0, 130.0), (rect.X, rect.Y));
        }

        /// <summary>
        /// A line dragged with the Select tool keeps its frame, which the pointer grabs, on it.
        /// </summary>
        [AvaloniaFact]
        public void DraggedLineKeepsItsFrameOnIt()
        {
            var (editor, box, page) = Open();
            var driver = box.Driver;
            editor.DrawLine(new double[] { 100, 100, 200, 100, 150, 150 });
            // Closed, as a project file may hold it: the headless platform hits only filled shapes.
            var line = (LineShape)page.Shapes.Single();
            // The closed flag is set on the model outside the editor, so the next line rebuilds
            // what the box shows before any hit test.
            line.closed = true;
            box.Render.RestoreMirror();
            driver.DrawTool = DrawTool.Select;
            editor.SelectShape(line);
            Settle(box);
            // At y=120 the triangle spans x from 120 to 180, so (150,120) lies inside it; the
            // press and the 50-unit move are left without a release.
            driver.MouseDown(150, 120);
            driver.MouseMove(150, 170);
            // The first polygon point plus the control's canvas offset gives that point in canvas
            // coordinates, for both the shape and its frame.
            Avalonia.Point Start(Control c) => ((Avalonia.Controls.Shapes.Polygon)c).Points[0] + new Avalonia.Point(Canvas.GetLeft(c), Canvas.GetTop(c));
            var frame = box.FindControl<Canvas>("MarkerCanvas").Children.OfType<Avalonia.Controls.Shapes.Polygon>().Single();
            Assert.Equal(Start(box.ImageCanvas.Children.Single()), Start(frame));
        }

        /// <summary>
        /// A drag whose release the canvas never sees (a dialog took the pointer and the window's
        /// activation) ends when the window is activated again, where the pointer last was.
        /// </summary>
        [AvaloniaFact]
        public void DragLeftPendingEndsWhenTheWindowIsActivatedAgain()
        {
            var (editor, box, page) = Open();
            editor.DrawRectangle(100, 100, 60, 40, true, 0, 0);
            var rect = page.Shapes.Single();
            var window = (Window)box.GetVisualRoot();
            var canvas = box.FindControl<Canvas>("MarkerCanvas");
            IPointer pointer = null;
            // The handler runs even for handled events, so the pointer is recorded although the
            // box handles the press itself.
            canvas.AddHandler(InputElement.PointerPressedEvent, (s, e) => pointer = e.Pointer, handledEventsToo: true);
            // Window-level input takes window coordinates, so canvas points are translated through
            // the visual tree first.
            Avalonia.Point At(double x, double y) => Avalonia.VisualExtensions.TranslatePoint(canvas, new Avalonia.Point(x, y), window).Value;

            Settle(box);
            window.MouseDown(At(130, 120), MouseButton.Left);
            Settle(box);
            window.MouseMove(At(180, 170), RawInputModifiers.LeftMouseButton);
            Settle(box);
            // Releasing capture and then deactivating and reactivating the box stands in for a
            // dialog taking the pointer in the middle of the drag.
            pointer.Capture(null);
            box.Deactivated();
            box.Activated();
            // The drag ends at its last position (180,170), a (50,50) offset that puts the
            // rectangle at (150,150), and not at this later move to (300,300).
            window.MouseMove(At(300, 300), RawInputModifiers.None);
            Assert.Equal((150.0, 150.0), (rect.X, rect.Y));
            // A single undo restores (100,100), so the drag that ended on activation recorded one
            // command.
            editor.Undo(1);
            Assert.Equal((100.0, 100.0), (rect.X, rect.Y));
        }

        /// <summary>
        /// A connector follows its block's drag and its undo; the hub dot of a branch goes with the
        /// branch's undo, and the canvas marks the selection after the branch's do and undo.
        /// </summary>
        [AvaloniaFact]
        public void ConnectorFollowsABlockDraggedWithTheSelectTool()
        {
            var (editor, box, page) = Open();
            var driver = box.Driver;
            editor.DrawRectangle(100, 100, 60, 60, true, 0, 0);
            var block = editor.Selected.Single();
            var output = editor.AddOutput("out", null, "add output");
            editor.DrawRectangle(400, 100, 60, 60, true, 0, 0);
            var input = editor.AddInput("in", null, "add input");
            var branchInput = editor.AddInput("in2", null, "add input");
            // The jacks are passed input first, yet the next line finds the output as the source,
            // so the order of the two arguments does not set the direction.
            var conn = editor.DrawConnector(input, output, null);
            Assert.Same(output, conn.srcJack);
            // Each page shape has exactly one control on the image canvas; the same check after
            // the branch's undo shows the hub dot has left.
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
            // A branch's hub dot leaves the canvas with the branch's undo. Drawn, undone and
            // redone, the branch leaves the canvas marking what the editor has selected (the
            // block before it), as a fresh selection of it does, and not the other branch.
            var marks = box.FindControl<Canvas>("MarkerCanvas").Children;
            List<(double, double)> Shown() => marks.Select(m => (Canvas.GetLeft(m), Canvas.GetTop(m))).ToList();
            // Snapshots the mark positions, reselects the same shapes and requires identical
            // marks, so marks left over from an undo or redo must match a fresh selection.
            void MarksTheSelection()
            {
                var shown = Shown();
                editor.SelectShapes(editor.Selected.ToArray());
                Assert.Equal(Shown(), shown);
            }
            editor.SelectShape(block);
            // A second connector from the same output is a branch and gets a hub.
            Assert.NotNull(editor.DrawConnector(output, branchInput, null).Hub);
            MarksTheSelection();
            editor.Undo(1);
            Assert.Equal(new[] { block }, editor.Selected);
            MarksTheSelection();
            editor.Redo(1);
            MarksTheSelection();
            editor.Undo(1);
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
            // Snapshot of the route before the drag, for comparison after its undo.
            var start = conn.points.Select(p => (p.x, p.y)).ToList();

            driver.DrawTool = DrawTool.Select;
            editor.SelectShape(block);
            // The drag starts at the block's centre and moves it down 50, from y 100 to 150.
            Drag(box, 130, 130, 130, 180);
            Assert.Equal(150, block.Y);
            // Both connector ends take the y of their jacks' connection points after the move.
            Assert.Equal(output.GetConnectionPoint().y, conn.points[0].y);
            Assert.Equal(input.GetConnectionPoint().y, conn.points[^1].y);

            editor.Undo(1);
            Assert.Equal(100, block.Y);
            Assert.Equal(start, conn.points.Select(p => (p.x, p.y)).ToList());
            // This second undo removes the first connector, leaving the output without
            // connections.
            editor.Undo(1);
            Assert.Empty(output.conns);
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
        }
        /// <summary>
        /// A link's inversion mark follows its end when the block at that end is dragged, and
        /// the drag's undo and redo.
        /// </summary>
        [AvaloniaFact]
        public void InversionMarkFollowsTheDraggedBlockAtItsEnd()
        {
            var (editor, box, page) = Open();
            editor.DrawRectangle(100, 100, 60, 60, true, 0, 0);
            var output = editor.AddOutput("out", null, "add output");
            editor.DrawRectangle(400, 100, 60, 60, true, 0, 0);
            // The second rectangle is the one still selected, so the block dragged below is the
            // right-hand one that carries the input.
            var block = editor.Selected.Single();
            var conn = editor.DrawConnector(output, editor.AddInput("in", null, "add input"), null);
            editor.SetConnectorInversion(page, conn, true);
            box.Driver.DrawTool = DrawTool.Select;
            editor.SelectShape(block);
            Drag(box, 430, 130, 430, 180);
            // The inversion sits at the input end (x 380); dragging the block down 50 moves its y
            // from 110 to 160.
            Assert.Equal((380.0, 160.0), (conn.inversion.Center.x, conn.inversion.Center.y));
            editor.Undo(1);
            editor.Redo(1);
            var mark = box.ImageCanvas.Children.OfType<Avalonia.Controls.Shapes.Ellipse>().Single();
            // The ellipse is placed 3 up and left of the inversion centre, so (380,160) gives
            // (377,157) after redo.
            Assert.Equal((377.0, 157.0), (Canvas.GetLeft(mark), Canvas.GetTop(mark)));

            // A resize of the block (id 4: its bottom-right corner) and its undo redraw the mark too.
            editor.SizeSelected(4, 0, 40);
            // After the resize the mark again sits at the new centre minus 3 on each axis.
            Assert.Equal((conn.inversion.Center.x - 3, conn.inversion.Center.y - 3), (Canvas.GetLeft(mark), Canvas.GetTop(mark)));
            editor.Undo(1);
            Assert.Equal((377.0, 157.0), (Canvas.GetLeft(mark), Canvas.GetTop(mark)));
        }
        /// <summary>
        /// Ctrl+wheel zooms from the page's top-left corner in 25 % steps between 25 and 500 %,
        /// and the scrolled area follows; the grid is drawn as dots or lines, or not at all; with
        /// snap on a drawn shape lands on the grid.
        /// </summary>
        [AvaloniaFact]
        public void ZoomGridAndSnap()
        {
            var (editor, box, page) = Open();
            var window = (Window)box.GetVisualRoot();
            var zoom = box.FindControl<LayoutTransformControl>("zoom");
            int reported = 0;
            // Records the last percentage raised by the box.
            box.OnScaleChanged += (s, percent) => reported = percent;
            // Three Ctrl+wheel notches up, at 25 % each, go from 100 to 175 %.
            for (int i = 0; i < 3; i++)
                window.MouseWheel(new Avalonia.Point(300, 300), new Avalonia.Vector(0, 1), RawInputModifiers.Control);
            Settle(box);
            Assert.Equal((1.75, 175), (box.Scale, reported));
            // Page point (100,100) maps to (175,175) with no offset, so scaling starts at the
            // page's top-left corner.
            Assert.Equal(new Avalonia.Point(175, 175), Avalonia.VisualExtensions.TranslatePoint(box.ImageCanvas, new Avalonia.Point(100, 100), zoom));
            Assert.Equal(800 * 1.75, zoom.Bounds.Width);
            // Ten notches down would pass well below zero; the scale stops at its 25 % floor.
            for (int i = 0; i < 10; i++)
                window.MouseWheel(new Avalonia.Point(300, 300), new Avalonia.Vector(0, -1), RawInputModifiers.Control);
            Assert.Equal(0.25, box.Scale);

            var grid = box.FindControl<Canvas>("GridCanvas");
            box.GridVisible = false;
            int bare = grid.Children.Count;
            box.GridVisible = true;
            box.GridStyle = GridStyle.Dot;
            int dots = grid.Children.Count;
            box.GridStyle = GridStyle.Line;
            // The grid canvas child counts must rise from none, to dots, to lines.
            Assert.True(bare < dots && dots < grid.Children.Count);

            box.SnapToGrid = true;
            editor.Unselect();
            box.Driver.DrawTool = DrawTool.Rectangle;
            // The drag corners (103,104) and (151,139) are off the grid; with snap on, the
            // rectangle's X and Y land on multiples of 10.
            Drag(box, 103, 104, 151, 139);
            var rect = page.Shapes.Single();
            Assert.Equal((0.0, 0.0), (rect.X % 10, rect.Y % 10));
        }
        /// <summary>
        /// A connector's segment dragged by its handle takes the new route as one step.
        /// </summary>
        [AvaloniaFact]
        public void ConnectorSegmentDraggedByItsHandle()
        {
            var (editor, box, page) = Open();
            editor.DrawRectangle(100, 100, 60, 60, true, 0, 0);
            var output = editor.AddOutput("out", null, "add output");
            editor.DrawRectangle(400, 100, 60, 60, true, 0, 0);
            var input = editor.AddInput("in", null, "add input");
            var conn = editor.DrawConnector(output, input, null);
            box.Driver.DrawTool = DrawTool.Select;
            editor.SelectShape(conn);
            // The handle at (280,110) is the midpoint of the straight route from x 180 to 380;
            // dragging it down 40 inserts two bends.
            Drag(box, 280, 110, 280, 150);
            Assert.Equal(new[] { (180.0, 110.0), (180.0, 150.0), (380.0, 150.0), (380.0, 110.0) }, conn.points.Select(p => (p.x, p.y)));
            // One undo restores the two-point route, so the whole handle drag is a single command.
            editor.Undo(1);
            Assert.Equal(new[] { (180.0, 110.0), (380.0, 110.0) }, conn.points.Select(p => (p.x, p.y)));
            // The page draws the stored route after undo and redo, not the dragged preview.
            var line = box.ImageCanvas.Children.OfType<Avalonia.Controls.Shapes.Polyline>().Single(l => l.DataContext == conn);
            // The drawn polyline is offset by half a unit from the stored points, 180 becoming
            // 180.5.
            Assert.Equal(new[] { (180.5, 110.5), (380.5, 110.5) }, line.Points.Select(p => (p.X, p.Y)));
            editor.Redo(1);
            Assert.Equal(conn.points.Select(p => (p.x + 0.5, p.y + 0.5)), line.Points.Select(p => (p.X, p.Y)));
        }
        /// <summary>
        /// Pen, fill and font pickers, bound to the editor, change the selected shapes through
        /// their view models and record undoable steps.
        /// </summary>
        [AvaloniaFact]
        public void PickersChangeTheSelectedShapes()
        {
            var (editor, box, page) = Open();
            string[] colors = { "#FF000000", "#FFFF0000", "#FF00FF00", "#FF0000FF" };
            editor.DrawRectangle(10, 10, 50, 50, true, 0, 0);
            var rect = page.Shapes[0];

            var pen = new PenPicker();
            pen.BindEditor(editor, colors);
            var penModel = (PenPickerViewModel)pen.DataContext;
            // Each pick is preceded by IsChecked set to true, as with the picker's popup open.
            penModel.IsChecked = true;
            // The third thickness entry gives a pen thickness of 3.
            penModel.SelectedThick = penModel.Thicks[2];
            Assert.Equal(3, rect.Pen.Thickness);
            penModel.IsChecked = true;
            penModel.SelectedBrush = penModel.Brushes[1];
            Assert.Equal("FFFF0000", rect.Pen.Color.ToHexString());
            penModel.IsChecked = true;
            penModel.SelectedCustomBrush = penModel.CustomBrushes[0];
            Assert.Equal("FFFFFFFF", rect.Pen.Color.ToHexString());

            var fill = new FillPicker();
            fill.BindEditor(editor, colors);
            var fillModel = (FillPickerViewModel)fill.DataContext;
            fillModel.IsChecked = true;
            fillModel.SelectedBrush = fillModel.Brushes[3];
            Assert.Equal("FF0000FF", rect.Fill.Color.ToHexString());
            // A swatch list cleared while the popup is open changes nothing.
            fillModel.IsChecked = true;
            fillModel.SelectedBrush = null;
            Assert.Equal("FF0000FF", rect.Fill.Color.ToHexString());

            // Text is measured as length × size / 2 wide and size high, so "abcd" at size 20
            // measures 40 wide.
            editor.TextMeter = (text, f) => new Rect(0, 0, text.Length * f.Size / 2, f.Size);
            editor.DrawText(100, 100, "abcd");
            var label = (TextShape)page.Shapes[1];
            var font = new FontPicker();
            font.BindEditor(editor, colors);
            var fontModel = (FontPickerViewModel)font.DataContext;
            fontModel.IsChecked = true;
            fontModel.SelectedSize = 20;
            Assert.Equal((20.0, 40.0), (label.font.Size, label.Width));

            // Font size, text, fill, pen colours and thickness undone.
            editor.Undo(6);
            // Thickness goes back to 1 and the font size to 12.
            Assert.Equal((1.0, 12.0), (rect.Pen.Thickness, label.font.Size));
            Assert.Equal("FF000000", rect.Pen.Color.ToHexString());
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
        }
        /// <summary>
        /// The page properties dialog validates width against the page's shapes, and its result
        /// applied by the editor is one undoable step.
        /// </summary>
        [AvaloniaFact]
        public void PagePropertiesDialogChangesThePage()
        {
            var (editor, box, page) = Open();
            editor.DrawRectangle(10, 10, 300, 50, true, 0, 0);
            var dialog = new PagePropertiesDialog(page);
            Assert.All(new[] { "orgPage", "newPage" }, name => Assert.True(dialog.FindControl<Avalonia.Controls.Shapes.Rectangle>(name).StrokeThickness > 0));
            var model = (PagePropertiesDialogViewModel)dialog.DataContext;
            PagePropertiesDialogResult result = null;
            model.OnCloseWindow += (s, e) => result = (e as PagePropertiesResultEventArgs)?.DialogResult;

            model.PageWidth = 50;
            Assert.Contains("100", model.ClipErrorMessage);
            // The rectangle's right edge is at 310, so a width of 200 would cut through it.
            model.PageWidth = 200;
            Assert.Equal(global::DrawioSELRIREN.Controls.Culture.Strings.ExistsGraphicsObjectsMessage, model.ClipErrorMessage);
            model.PageWidth = 640;
            model.SelectedGridStep = 20;
            // The command runs only once its observable is subscribed.
            model.OkCommand.Execute().Subscribe();
            Assert.NotNull(result);

            editor.ChangePageProperties(result.PageName, result.PageWidth, result.PageHeight, result.SelectedGridStep);
            box.Render.RestoreMirror();
            Assert.Equal((640, 20), (page.Width, editor.GridStep));
            // One undo restores both the width and the grid step, so the change is one command.
            editor.Undo(1);
            Assert.Equal((800, 10), (page.Width, editor.GridStep));
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
        }
        /// <summary>
        /// The Text tool writes text through the in-place edit box and reopens it when clicked; an
        /// emptied text is deleted.
        /// </summary>
        [AvaloniaFact]
        public void TextWrittenAndEditedInPlace()
        {
            var (editor, box, page) = Open();
            var driver = box.Driver;
            var editBox = box.FindControl<TextBox>("editBox");
            driver.DrawTool = DrawTool.Text;

            // The box dragged up and left is where the text lands.
            Drag(box, 150, 130, 100, 100);
            editBox.Text = "hello";
            // A click elsewhere on the page commits the edit box's text as a shape.
            Drag(box, 500, 500, 500, 500);
            var text = Assert.IsType<TextShape>(page.Shapes.Single());
            Assert.Equal("hello", text.text);
            // The shape sits offset from the dragged corner by the edit box's border.
            Assert.Equal((100.0, 100.0), (text.X - editBox.BorderThickness.Left, text.Y - editBox.BorderThickness.Top));
            Assert.True(text.Width > 0);

            // A click on the text opens it for editing; emptied, it is deleted.
            Drag(box, text.X + 2, text.Y + 2, text.X + 2, text.Y + 2);
            Assert.Equal("hello", editBox.Text);
            editBox.Text = string.Empty;
            Drag(box, 500, 500, 500, 500);
            Assert.Empty(page.Shapes);
            // Undo restores the same shape instance, not a copy.
            editor.Undo(1);
            Assert.Same(text, page.Shapes.Single());
        }
        /// <summary>
        /// The pen picker lists every distinct pen colour used on the page as a custom colour.
        /// </summary>
        [AvaloniaFact]
        public void PenPickerTakesManyCustomColours()
        {
            var (editor, box, page) = Open();
            for (byte i = 1; i <= 20; i++)
            {
                // Each pen colour is set before its rectangle is drawn, so the twenty rectangles
                // carry twenty distinct colours with R from 1 to 20.
                editor.ChangePenColor(new global::Drawio.Media.Color { A = 255, R = i }, null, null);
                editor.DrawRectangle(i * 30, 10, 20, 20, true, 0, 0);
                editor.Unselect();
            }
            var model = new PenPickerViewModel(editor, new[] { "#FF000000" });
            // None of the twenty colours is in the one-entry palette, so all twenty appear as
            // custom brushes.
            Assert.Equal(20, model.CustomBrushes.Count);
        }
    }
}
