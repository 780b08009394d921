/*
 * Tests for DrawingEditor commands, each done, undone and redone through the editor's command
 * stack and compared with the page's shapes, events or selection. NewEditor gives a one-page
 * drawing, and State snapshots each shape's type, place, size and angle in z-order, so undo can be
 * checked against a string taken earlier. The last two tests run inside a hosted module with a
 * project document, where blocks carry tag data, links can change chain parameters, and a yes/no
 * answer set on the host decides whether a link is made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Avalonia.Headless.XUnit;
using Drawio;
using Drawio.Shapes;
using IxmeDex.Core;
using IxmeDex.DbAccess;
using Xunit;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Tests.Module;

namespace ZalbeVik.Tests.Drawio
{
    /// <summary>
    /// The editor's jobs as the Drawbox drives them, each checked through do, undo and redo.
    /// </summary>
    public class EditorTests
    {
        private static DrawingEditor NewEditor(out Page page)
        {
            // 10 is the grid step; PagePropertiesChangeIsUndone reads it back as GridStep after an
            // undo.
            var drawing = new Drawing(10);
            page = new Page(drawing, 1000, 800, "Page 1");
            drawing.Pages.Add(page);
            return new DrawingEditor(drawing, 100);
        }

        private static string State(Page page)
            => string.Join(";", page.Shapes.Select(s => $"{s.GetType().Name}:{s.X},{s.Y},{s.Width},{s.Height},{s.Angle}"));

        [Fact]
        public void DrawUndoRedo()
        {
            var editor = NewEditor(out var page);
            var events = new List<bool>();
            // Executed is true when the add runs and false when it is undone, so draw, undo and
            // redo give true, false, true.
            editor.OnShapeAdded += (s, e) => events.Add(e.Executed);

            editor.DrawRectangle(10, 20, 50, 40, true, 0, 0);
            var rect = page.Shapes.Single();
            Assert.IsType<RectShape>(rect);
            // A shape just drawn becomes the selection, which later tests depend on when they
            // change the shape with no explicit select.
            Assert.Equal(new[] { rect }, editor.Selected);

            editor.Undo(1);
            Assert.Empty(page.Shapes);
            Assert.Empty(editor.Selected);

            editor.Redo(1);
            // Redo puts back the same instance, not a new rectangle.
            Assert.Same(rect, page.Shapes.Single());
            Assert.Equal(new[] { true, false, true }, events);
            Assert.True(editor.IsModified);
        }

        [Fact]
        public void HistoryCaptionsReadInRussianUnderRussianUI()
        {
            var editor = NewEditor(out _);
            var culture = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
            try
            {
                editor.DrawRectangle(10, 20, 50, 40, true, 0, 0);
                editor.MoveSelected(10, 20);
            }
            finally
            {
                // The check below runs after the culture is restored, so it passes only if each
                // title keeps the text chosen while its command ran.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            Assert.Equal(new[] { "Рисование прямоугольника", "Перемещение" }, editor.CommandStack.Commands.Select(c => c.Title));
        }

        [Fact]
        public void MoveResizeRotateUndoGivesThePageBack()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 20, 50, 40, true, 0, 0);
            editor.DrawEllipse(200, 200, 30, 30, true);
            editor.SelectShapes(page.Shapes.ToArray());
            string start = State(page);

            editor.MoveSelected(10, 20);
            Assert.Equal(20, page.Shapes[0].X);
            Assert.Equal(220, page.Shapes[1].Y);
            // Handle 4 adds 10 to the width of each selected shape: the rectangle goes from 50 to
            // 60.
            editor.SizeSelected(4, 10, 5);
            Assert.Equal(60, page.Shapes[0].Width);
            editor.RotateSelected(page.Shapes[0], 30);
            Assert.Equal(30, page.Shapes[0].Angle);
            string end = State(page);

            // Three commands were pushed by move, size and rotate, so Undo(3) must give the start
            // snapshot back and Redo(3) the end one.
            editor.Undo(3);
            Assert.Equal(start, State(page));
            editor.Redo(3);
            Assert.Equal(end, State(page));
        }

        [Fact]
        public void CopyPasteWithOffsetAndCut()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 20, 50, 40, true, 0, 0);
            editor.DrawRectangle(100, 100, 20, 20, true, 0, 0);
            var first = page.Shapes[0];
            editor.SelectShape(first);

            var frag = editor.Copy();
            editor.PasteWithOffset(frag, 10, 10);
            // After both calls the page holds one copy, at the first rectangle's place shifted by
            // (10, 10): (20, 30).
            editor.Paste(frag);
            Assert.Equal(3, page.Shapes.Count);
            var copy = page.Shapes[2];
            Assert.NotSame(first, copy);
            Assert.Equal((20.0, 30.0), (copy.X, copy.Y));
            Assert.Equal(new[] { copy }, editor.Selected);
            editor.Undo(1);
            Assert.Equal(2, page.Shapes.Count);

            editor.SelectShape(first);
            // Cut takes the selected shape off the page and returns it as a fragment; undo puts it
            // back at index 0, below the second rectangle.
            var cut = editor.Cut();
            Assert.NotNull(cut);
            Assert.DoesNotContain(first, page.Shapes);
            editor.Undo(1);
            Assert.Same(first, page.Shapes[0]);
        }

        [Fact]
        public void DeleteOfAConnectedShapeTakesItsConnectorAndUndoPutsAllBack()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 10, 60, 60, true, 0, 0);
            var a = page.Shapes.Last();
            // AddOutput adds a jack to the rectangle drawn just before, which is still selected.
            var output = editor.AddOutput("out", null, "add output");
            editor.DrawRectangle(300, 10, 60, 60, true, 0, 0);
            var b = page.Shapes.Last();
            var input = editor.AddInput("in", null, "add input");
            var conn = editor.DrawConnector(output, input, null);
            Assert.NotNull(conn);
            Assert.Contains(conn, input.conns);
            Assert.Equal(output.GetConnectionPoint().x, conn.points[0].x);

            // A segment dragged gives the connector a new route.
            var route = conn.points.Select(p => new _Point(p)).ToList();
            // The route is copied twice so route keeps the drawn points while moved gets segment 0
            // shifted by 30 before it is applied.
            var moved = route.Select(p => new _Point(p)).ToList();
            global::Drawio.Shapes.ConnShape.ModifySegment(0, 0, 30, moved);
            editor.ModifyConnector(conn, moved);
            var custom = conn.points.Select(p => (p.x, p.y)).ToList();
            Assert.NotEqual(route.Select(p => (p.x, p.y)), custom);
            // A move routes the connector again; its undo gives the drawn route back.
            editor.SelectShape(a);
            // Moving a reroutes the connector; the first undo gives back the hand-drawn route, the
            // second undoes ModifyConnector and gives the first route.
            editor.MoveSelected(0, 10);
            editor.Undo(1);
            Assert.Equal(custom, conn.points.Select(p => (p.x, p.y)));
            editor.Undo(1);
            Assert.Equal(route.Select(p => (p.x, p.y)), conn.points.Select(p => (p.x, p.y)));
            string before = State(page);

            var deleted = new List<Shape>();
            editor.OnShapesDeleted += (s, e) => { if (e.Executed) deleted.AddRange(e.DelList); };
            editor.SelectShape(a);
            // Deleting a also removes its output jack and the connector, detaches the connector
            // from b's input, and reports it in DelList.
            editor.Delete();
            Assert.DoesNotContain(conn, page.Shapes);
            Assert.DoesNotContain(output, page.Shapes);
            Assert.Empty(input.conns);
            Assert.Contains(conn, deleted);
            Assert.Contains(b, page.Shapes);

            editor.Undo(1);
            // Undo restores the page and rewires both jacks and the jack's parent, which State
            // alone would not show.
            Assert.Equal(before, State(page));
            Assert.Contains(conn, input.conns);
            Assert.Contains(conn, output.conns);
            Assert.Same(a, output.Parent);
        }

        [Fact]
        public void OrderAndAlignmentUndo()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 10, 20, 20, true, 0, 0);
            editor.DrawRectangle(50, 40, 20, 20, true, 0, 0);
            editor.DrawRectangle(90, 70, 20, 20, true, 0, 0);
            var shapes = page.Shapes.ToList();

            editor.SelectShape(shapes[0]);
            // The first rectangle is already at the bottom, so sending it back cannot run.
            Assert.False(editor.SetOrderCanExecute(ZOrder.SendBack));
            editor.SetOrder(ZOrder.BringToFront);
            Assert.Same(shapes[0], page.Shapes.Last());
            editor.Undo(1);
            Assert.Equal(shapes, page.Shapes);

            editor.SelectShapes(new[] { shapes[1], shapes[2] });
            // Both alignments follow shapes[1]: left edge 50, then bottom 40 + 20 = 60, although
            // shapes[2]'s bottom at 90 is lower.
            editor.SetAlignment(Alignment.Left);
            Assert.Equal(50, shapes[2].X);
            editor.SetAlignment(Alignment.Bottom);
            Assert.Equal(60, shapes[2].Y + shapes[2].Height);
            // The two alignments are separate commands, so Undo(2) puts shapes[2] back at (90,
            // 70).
            editor.Undo(2);
            Assert.Equal((90.0, 70.0), (shapes[2].X, shapes[2].Y));
        }

        [Fact]
        public void PagePropertiesChangeIsUndone()
        {
            var editor = NewEditor(out var page);
            var executed = new List<bool>();
            editor.OnPagePropertiesChanged += (s, e) => executed.Add(e.Executed);

            editor.ChangePageProperties("Main", 1200, 900, 20);
            Assert.Equal(("Main", 1200, 900, 20), (page.Name, page.Width, page.Height, editor.GridStep));
            editor.Undo(1);
            Assert.Equal(("Page 1", 1000, 800, 10), (page.Name, page.Width, page.Height, editor.GridStep));
            Assert.Equal(new[] { true, false }, executed);
        }

        [Fact]
        public void TextEditedAndEmptiedIsDeleted()
        {
            var editor = NewEditor(out var page);
            // The stub meter gives 7 units per character and 14 high, so "abc" measures 21 and
            // "abcdef" 42.
            editor.TextMeter = (text, font) => new Rect(0, 0, text.Length * 7, 14);
            editor.DrawText(30, 40, "abc");
            var text = Assert.IsType<TextShape>(page.Shapes.Single());
            Assert.Equal(21, text.Width);
            editor.UpdateText(text, "abcdef", editor.TextMeter);
            Assert.Equal(42, text.Width);
            // Undo restores both the text and the width measured for it.
            editor.Undo(1);
            Assert.Equal(("abc", 21.0), (text.text, text.Width));
            editor.SelectShape(text);
            editor.ChangeFontStyle(global::Drawio.Media.FontStyles.Bold);
            Assert.True(text.font.IsBold);
            editor.Undo(1);
            Assert.False(text.font.IsBold);
            // Delete acts on the text still selected above, leaving the page empty.
            editor.Delete();
            Assert.Empty(page.Shapes);
        }

        [Fact]
        public void FillAndPenWithoutSelectionSetTheActiveStyle()
        {
            var editor = NewEditor(out var page);
            var red = new global::Drawio.Media.Color { A = 255, R = 255 };
            // With nothing selected the colour is not a command on any shape; it becomes the fill
            // of the next shape drawn.
            editor.ChangeFillColor(red);
            editor.DrawRectangle(10, 10, 20, 20, true, 0, 0);
            var rect = page.Shapes.Single();
            Assert.Equal(red, rect.Fill.Color);

            // The rectangle is selected after drawing, so the thickness applies to it as an
            // undoable command; the drawn default is 1.
            editor.ChangePenThickness(3, null, null);
            Assert.Equal(3, rect.Pen.Thickness);
            editor.Undo(1);
            Assert.Equal(1, rect.Pen.Thickness);
        }
        [Fact]
        public void LineExtendedAndReshapedThenUndone()
        {
            var editor = NewEditor(out var page);
            // Points are given as x, y pairs: (10, 10) and (50, 10).
            editor.DrawLine(new double[] { 10, 10, 50, 10 });
            var line = Assert.IsType<LineShape>(page.Shapes.Single());
            editor.BuildLine(new _Point(90, 10), 1);
            // BuildLine added (90, 10) after the drawn points; ModifyLine then moves point 1 to
            // (50, 40), so the line's height becomes 40 - 10 = 30.
            editor.ModifyLine(new _Point(50, 40), 1);
            Assert.Equal(new[] { (10.0, 10.0), (50.0, 40.0), (90.0, 10.0) }, line.points.Select(p => (p.x, p.y)));
            Assert.Equal(30, line.Height);
            editor.Undo(2);
            Assert.Equal(new[] { (10.0, 10.0), (50.0, 10.0) }, line.points.Select(p => (p.x, p.y)));
        }

        [Fact]
        public void RubberBandSelectsTheShapesWhollyInside()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 10, 50, 50, true, 0, 0);
            editor.DrawRectangle(80, 10, 50, 50, true, 0, 0);
            // The band reaches x 100; the second rectangle spans 80..130, so it is only partly
            // inside and is left out.
            editor.SelectShapes(new Rect(0, 0, 100, 100));
            Assert.Equal(new[] { page.Shapes[0] }, editor.Selected);
        }
        [Fact]
        public void SecondConnectorOfAJackBranchesAtAHub()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 10, 60, 60, true, 0, 0);
            var output = editor.AddOutput("out", null, "add output");
            editor.DrawRectangle(300, 10, 60, 60, true, 0, 0);
            var in1 = editor.AddInput("a", null, "add input");
            editor.DrawRectangle(300, 200, 60, 60, true, 0, 0);
            var in2 = editor.AddInput("b", null, "add input");

            var first = editor.DrawConnector(output, in1, null);
            // A second connector from the same output gets a hub shape on the page, listed in the
            // output's hubs; the first connector keeps none.
            var second = editor.DrawConnector(output, in2, null);
            Assert.Null(first.Hub);
            Assert.Contains(second.Hub, page.Shapes);
            Assert.Equal(new[] { second.Hub }, output.hubs);
            // The hub sits where the second route leaves the first one.
            var hub = second.Hub.Center;
            // The cross product of the two ends measured from the hub centre is zero when the hub
            // lies on the line through some segment of the first route.
            Assert.Contains(first.points.Zip(first.points.Skip(1)), s => Math.Abs((s.First.x - hub.x) * (s.Second.y - hub.y) - (s.First.y - hub.y) * (s.Second.x - hub.x)) < 1e-6);

            // Undo removes the second connector and its hub, leaving the output with only the
            // first connector.
            editor.Undo(1);
            Assert.DoesNotContain(second, page.Shapes);
            Assert.Empty(output.hubs);
            Assert.Equal(new[] { first }, output.conns);
        }
        [Fact]
        public void JumpSourceAndDestinationGoTogether()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 10, 60, 60, true, 0, 0);
            var output = editor.AddOutput("out", "point", "add output");
            // The jump source takes "point" from the output's data, gets a text child, and is
            // linked to the output by a connector.
            editor.AddJumpSource(200, 20, output);
            var src = Assert.Single(page.Shapes.OfType<JumpSrcShape>());
            Assert.Equal("point", src.Data);
            Assert.IsType<TextShape>(src.Childs[0]);
            Assert.Contains(output.conns, c => c.dstJack.Parent == src);
            // A second jump source for the same output adds no new source.
            editor.AddJumpSource(200, 80, output);
            Assert.Single(page.Shapes.OfType<JumpSrcShape>());

            var dst = editor.AddJumpDestination(400, 300, src);
            Assert.Same(src, dst.SrcJump);
            Assert.Equal(new[] { dst }, src.DestJumps);
            int count = page.Shapes.Count;

            editor.SelectShape(src);
            // Deleting the source also takes its destination and the connector from the output;
            // undo brings all of them back, and the link to the destination.
            editor.Delete();
            Assert.DoesNotContain(dst, page.Shapes);
            Assert.DoesNotContain(output.conns, c => c.dstJack.Parent == src);
            editor.Undo(1);
            Assert.Equal(count, page.Shapes.Count);
            Assert.Equal(new[] { dst }, src.DestJumps);
        }
        [Fact]
        public void GroupRotateUngroupAndUndo()
        {
            var editor = NewEditor(out var page);
            editor.DrawRectangle(10, 10, 20, 20, true, 0, 0);
            editor.DrawRectangle(50, 10, 20, 20, true, 0, 0);
            var items = page.Shapes.ToList();
            string start = State(page);
            editor.SelectShapes(items.ToArray());
            Assert.True(editor.GroupSelectedCanExecute);

            IList<Shape> told = null;
            editor.OnSelected += (s, e) => told = e.Selected;
            // Grouping is announced through OnSelected with the group as the whole selection.
            editor.GroupSelected();
            var group = Assert.IsType<GroupShape>(Assert.Single(editor.Selected));
            Assert.Equal(new Shape[] { group }, told);
            Assert.All(items, s => Assert.Same(group, s.Group));
            editor.RotateSelected(group, 90);
            // Ungrouping passes the group's 90-degree turn to each member, so each member's own
            // angle reads 90 afterwards.
            editor.UngroupSelected();
            Assert.DoesNotContain(group, page.Shapes);
            Assert.All(items, s => Assert.Null(s.Group));
            Assert.All(items, s => Assert.Equal(90, s.Angle));

            // Undo(3) reverses ungroup, rotate and group in that order, leaving the members
            // ungrouped and as drawn.
            editor.Undo(3);
            Assert.Equal(start, State(page));
            Assert.All(items, s => Assert.Null(s.Group));
        }

        [Fact]
        public void PagesAddedAndDeleted()
        {
            var editor = NewEditor(out var first);
            var added = editor.AddPage(first.Width, first.Height, "Page 2");
            Assert.Same(added, editor.ActivePage);
            editor.DrawRectangle(10, 10, 20, 20, true, 0, 0);
            // Deleting a page is allowed only while more than one page remains.
            Assert.True(editor.DeletePageCanExecute);
            editor.DeletePage(added);
            Assert.Equal(new[] { first }, editor.drawing.Pages);
            Assert.Same(first, editor.ActivePage);
            // Undoing the delete makes the page active again with its rectangle; Undo(2) then
            // removes the rectangle and the added page.
            editor.Undo(1);
            Assert.Same(added, editor.ActivePage);
            Assert.Single(added.Shapes);
            editor.Undo(2);
            Assert.Equal(new[] { first }, editor.drawing.Pages);
            Assert.False(editor.DeletePageCanExecute);
        }

        [Fact]
        public void StencilDroppedAndOutlinePulled()
        {
            var editor = NewEditor(out var page);
            editor.DrawEllipse(0, 0, 30, 20, true);
            // The stencil wraps a fragment of the page's ellipse; dropping it places a copy with
            // its top-left at the given point.
            var stencil = new global::Drawio.Stencils.Stencil(null, "s", new PageFragment(page.Shapes, true, true));
            editor.AddStencil(stencil, new _Point(200, 100));
            var dropped = page.Shapes[1];
            Assert.Equal((200.0, 100.0), (dropped.X, dropped.Y));

            editor.DrawRectangle(300, 300, 60, 40, true, 0, 0);
            var target = page.Shapes[2];
            var jack = editor.AddOutput("out", null, "add output");
            target.Data = "tag";
            var frag = new PageFragment(new[] { page.Shapes[0] }, true, true);
            // The pulled copy takes the target's place in the order (index 2), its frame and data,
            // and the target's jack moves to it; undo reverses all of this.
            editor.PullShapeCommand(target, frag, "pull");
            var pulled = page.Shapes[2];
            Assert.IsType<ElliShape>(pulled);
            Assert.Equal((300.0, 300.0, 60.0, 40.0, "tag"), (pulled.X, pulled.Y, pulled.Width, pulled.Height, pulled.Data));
            Assert.Same(pulled, jack.Parent);
            editor.Undo(1);
            Assert.Same(target, page.Shapes[2]);
            Assert.Same(target, jack.Parent);
            Assert.Equal("tag", target.Data);
        }

        /// <summary>
        /// In a project a link dragged from an input runs from the output all the same (the hub of
        /// a branch sits on the output's routes); an input that replaces a parameter asks first:
        /// No makes no link, Yes drops the parameter with the link made.
        /// </summary>
        [AvaloniaFact]
        public void ProjectLinkRunsFromTheOutputAndDropsTheExcludedParameterOnYes()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("links");
            var editor = module.Editor;
            var units = host.PanelModel<UnitViewModel>();
            var types = editor.GetTagTypes();
            // Draws a block, makes a unit of the tag type with that label, checks the unit panel's
            // first output or last input, and returns the newest jack on the page.
            JackShape Block(double x, double y, string label, bool output)
            {
                editor.DrawRectangle(x, y, 80, 40, true, 0, 0);
                editor.CreateUnit(types.First(t => t.Label == label));
                (output ? units.Outputs.First() : units.Inputs.Last()).Checked = true;
                return editor.ActivePage.Shapes.OfType<JackShape>().Last();
            }
            editor.DrawRectangle(20, 400, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            var source = Block(20, 20, "AI", true);
            var gtB = Block(300, 20, "GT", false);
            var gt = (GenericTag)gtB.Parent.Data;
            editor.DrawRectangle(300, 200, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "GT"));
            units.Inputs.First().Checked = true;
            var other = editor.ActivePage.Shapes.OfType<JackShape>().Last();

            // The connector is dragged from an input, but its srcJack still ends up as the output.
            var first = editor.DrawConnector(other, source, null);
            Assert.Same(source, first.srcJack);
            host.Answer = ShowMessageResult.No;
            // The answer No makes DrawConnector return null, and parameter B of the GT tag stays
            // in the chain.
            Assert.Null(editor.DrawConnector(gtB, source, new TargetConnector { Conn = first, X = 200, Y = 40 }));
            Assert.Contains(editor.Document.Chain.Parameters, p => p.Tag == gt && p.TemplProperty.Label == "B");
            host.Answer = ShowMessageResult.Yes;
            // The link branches off the first connector at (200, 40); with Yes it is made from the
            // output and parameter B leaves the chain.
            var second = editor.DrawConnector(gtB, source, new TargetConnector { Conn = first, X = 200, Y = 40 });
            Assert.Same(source, second.srcJack);
            Assert.DoesNotContain(editor.Document.Chain.Parameters, p => p.Tag == gt && p.TemplProperty.Label == "B");
            Assert.Equal(new[] { first, second }, source.conns);
            module.FileClose();
        }

        /// <summary>
        /// The document toolbar of a project: a page added as "Page N" sized like the first,
        /// renamed in the page box (blank, the box then showing the page again, or a taken name
        /// refused) and deleted; a shape holding a block is not grouped; a shape's outline taken
        /// and pulled onto a block keeps the block.
        /// </summary>
        [AvaloniaFact]
        public void ProjectToolbarPagesGroupingAndOutline()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("toolbar");
            var editor = module.Editor;
            var doc = ((ZalbeVik.Module.Views.DocView)module.Content).ViewModel;
            var first = editor.drawing.Pages[0];
            // Execute on these commands returns an observable that runs only once subscribed.
            doc.AddPageCommand.Execute().Subscribe();
            var added = editor.drawing.Pages[1];
            Assert.Equal(("Page 2", first.Width, first.Height), (added.Name, added.Width, added.Height));
            doc.SelectedPage = doc.Pages[1];
            var box = Avalonia.Controls.ControlExtensions.FindControl<Avalonia.Controls.ComboBox>((ZalbeVik.Module.Views.DocView)module.Content, "cbPages");
            box.Text = "";
            // A blank box renames nothing; RunJobs lets the queued update show the page again in
            // the box.
            doc.RenamePage();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Equal((doc.Pages[1], added.Name), (box.SelectedItem, box.Text));
            // A blank name and the first page's name are both refused, so only "Main" is taken.
            foreach (var name in new[] { " ", first.Name, "Main" })
            {
                doc.PageText = name;
                doc.RenamePage();
            }
            Assert.Equal(("Main", "Main"), (added.Name, doc.SelectedPage.PageSummary));
            doc.DeletePageCommand.Execute().Subscribe();
            Assert.Equal(new[] { first }, editor.drawing.Pages);

            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(editor.GetTagTypes().First(t => t.Num == 111));
            var block = editor.Selected.Single();
            var tag = block.Data;
            editor.DrawEllipse(200, 20, 40, 40, true);
            editor.SelectAll();
            // Grouping cannot run while the selection holds a shape with a block.
            Assert.False(editor.GroupSelectedCanExecute);
            editor.SelectShape(editor.ActivePage.Shapes.OfType<ElliShape>().Single());
            editor.TakeShape();
            editor.SelectShape(block);
            Assert.True(editor.PullShapeCanExecute);
            // The taken ellipse replaces the block shape but gets the block's frame (20, 20, 80,
            // 40) and keeps its tag data.
            editor.PullShape();
            var pulled = editor.ActivePage.Shapes.Single(s => s.Data == tag);
            Assert.Equal((20.0, 20.0, 80.0, 40.0), (pulled.X, pulled.Y, pulled.Width, pulled.Height));
            Assert.IsType<ElliShape>(pulled);
            module.FileClose();
        }
    }
}
