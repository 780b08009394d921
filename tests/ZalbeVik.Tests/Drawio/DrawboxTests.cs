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
    public class DrawboxTests
    {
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
            driver.MouseMove((x0 + x1) / 2, (y0 + y1) / 2);
            Settle(box);
            driver.MouseMove(x1, y1);
            Settle(box);
            driver.MouseUp(x1, y1);
        }

        private static void Settle(Drawbox box)
        {
            (box.GetVisualRoot() as Window)?.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }

        [AvaloniaFact]
        public void DrawMoveNudgeAndUndoKeepTheCanvasInStep()
        {
            var (editor, box, page) = Open();
            var driver = box.Driver;

            driver.DrawTool = DrawTool.Rectangle;
            Drag(box, 100, 100, 150, 140);
            var rect = Assert.IsType<RectShape>(page.Shapes.Single());
            Assert.Equal((100.0, 100.0, 50.0, 40.0), (rect.X, rect.Y, rect.Width, rect.Height));
            Assert.Single(box.ImageCanvas.Children);

            driver.DrawTool = DrawTool.Select;
            editor.SelectShape(rect);
            Drag(box, 120, 120, 150, 150);
            Assert.Equal((130.0, 130.0), (rect.X, rect.Y));

            driver.KeybrdDown(new KeyEventArgs { Key = Key.Right });
            Assert.Equal(131, rect.X);

            editor.Undo(2);
            Assert.Equal((100.0, 100.0), (rect.X, rect.Y));
            editor.Undo(1);
            Assert.Empty(page.Shapes);
            Assert.Empty(box.ImageCanvas.Children);
            editor.Redo(3);
            Assert.Single(box.ImageCanvas.Children);
            Assert.Equal((131.0, 130.0), (rect.X, rect.Y));
        }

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
            var conn = editor.DrawConnector(input, output, null);
            Assert.Same(output, conn.srcJack);
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
            var start = conn.points.Select(p => (p.x, p.y)).ToList();

            driver.DrawTool = DrawTool.Select;
            editor.SelectShape(block);
            Drag(box, 130, 130, 130, 180);
            Assert.Equal(150, block.Y);
            Assert.Equal(output.GetConnectionPoint().y, conn.points[0].y);
            Assert.Equal(input.GetConnectionPoint().y, conn.points[^1].y);

            editor.Undo(1);
            Assert.Equal(100, block.Y);
            Assert.Equal(start, conn.points.Select(p => (p.x, p.y)).ToList());
            editor.Undo(1);
            Assert.Empty(output.conns);
            Assert.Equal(page.Shapes.Count, box.ImageCanvas.Children.Count);
        }
    }
}
