/*
 * Tests the undoable database commands by pushing them through a DrawingEditor, then undoing and
 * redoing them. NewEditor makes a one-page drawing with its editor, NewShape draws a rectangle and
 * binds data to it, and Snapshot writes a chain's tags, constants and link count as one string. A
 * test records that string before a command and compares it after Undo. The DbFixture supplies the
 * data service, the main chain and the template types the commands act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drawio;
using IxmeDex.DbAccess;
using Xunit;

namespace ZalbeVik.Tests.DbAccess
{
    public class DatabaseCommandTests
    {
        private static DrawingEditor NewEditor(out Page page)
        {
            var drawing = new Drawing(10);
            page = new Page(drawing, 1000, 800, "Page 1");
            drawing.Pages.Add(page);
            return new DrawingEditor(drawing, 100);
        }

        private static Shape NewShape(DrawingEditor editor, Page page, object data)
        {
            // Each new rectangle is 50 wide and sits 60 units right of the one before, so shapes
            // do not overlap and Last() is the one just drawn.
            editor.DrawRectangle(10 + page.Shapes.Count * 60, 20, 50, 40, true, 0, 0);
            var shape = page.Shapes.Last();
            shape.Data = data;
            return shape;
        }

        /// <summary>
        /// Tags and constants are sorted by ID, so a command that restores the same values in
        /// another list order still gives the same string; links count only by number.
        /// </summary>
        private static string Snapshot(LogicChain chain)
            => string.Join(";", chain.Tags.OrderBy(a => a.ID).Select(a => $"{a.ID}:{a.Order}"))
             + "|" + string.Join(";", chain.Constants.OrderBy(a => a.ID).Select(a => $"{a.Tag.ID}.{a.TemplProperty.Label}={a.Value}"))
             + "|" + chain.Associations.Count;

        [Fact]
        public void DeleteTask_RenumbersOrdersAndTasks_AndCancelPutsThemBack()
        {
            var f = new DbFixture();
            var editor = NewEditor(out var page);
            var task1 = f.AddTask(1);
            var and1 = f.AddTag(f.Main, f.And);
            var task2 = f.AddTask(2);
            var and2 = f.AddTag(f.Main, f.And);
            var task3 = f.AddTask(3);
            f.AddConstant(f.Main, and1, f.AndTask, 2);
            f.AddConstant(f.Main, and2, f.AndTask, 3);
            // Orders here are 1 to 5 in creation order: task1, and1, task2, and2, task3, with and1
            // on task 2 and and2 on task 3.
            string before = Snapshot(f.Main);

            var events = new List<bool>();
            var shape = NewShape(editor, page, task2);
            // Pushing runs the command at once; the handler records e.Executed on every run, undo
            // and redo.
            editor.PushCommand(new DeleteTagCommand(editor, f.Db, f.Main, "Delete", shape, (s, e) => events.Add(e.Executed)));

            Assert.DoesNotContain(task2, f.Main.Tags);
            // Orders close the gap: 1, 2, (3), 4, 5 become 1, 2, 3, 4.
            Assert.Equal(new ushort[] { 1, 2, 3, 4 }, f.Main.Tags.Select(a => a.Order));
            // A block of the deleted task loses it; task 3 becomes task 2, its block follows.
            Assert.Equal("0", f.Main.Constants.Single(a => a.Tag == and1).Value.StringValue);
            Assert.Equal("2", f.Main.Constants.Single(a => a.Tag == and2).Value.StringValue);
            Assert.Equal("2", f.Main.Constants.Single(a => a.Tag == task3).Value.StringValue);

            // Undo must restore the exact snapshot, including the constants the renumbering
            // rewrote.
            editor.Undo(1);
            Assert.Equal(before, Snapshot(f.Main));
            editor.Redo(1);
            Assert.Equal(4, f.Main.Tags.Count);
            editor.Undo(1);
            Assert.Equal(before, Snapshot(f.Main));
            // Four calls: run true, undo false, redo true, undo false.
            Assert.Equal(new[] { true, false, true, false }, events);
        }

        [Fact]
        public void CreateUnitStep_BindsTagAndValues_AndUndoRemovesThem()
        {
            var f = new DbFixture();
            var editor = NewEditor(out var page);
            var task1 = f.AddTask(1);
            var shape = NewShape(editor, page, null);

            // The create command is built before it is pushed, so create.CurrentTag already exists
            // for the constant command that gives it a task number.
            var create = new CreateTagCommand(editor, f.Db, f.Main, "", shape, f.Task, 0);
            // NewTaskNumber runs while only task 1 exists, so it yields 2.
            var number = new CreateConstantCommand(editor, f.Db, f.Main, "", create.CurrentTag, f.TaskNum, new ConstantValue(f.Db.NewTaskNumber(f.Main), ConstantTypes.Byte));
            object owner = null;
            // Both steps run as one composite and one undo entry; the handler keeps the owner
            // shape only while executed.
            editor.PushCommand(new DatabaseCompositeCommand(editor, "Create", shape, (s, e) => owner = e.Executed ? e.Owner : null, create, number));

            Assert.Same(create.CurrentTag, shape.Data);
            Assert.Same(shape, owner);
            // Order 2 and ID 2 follow the single existing task.
            Assert.Equal(2, create.CurrentTag.Order);
            Assert.Equal(2, create.CurrentTag.ID);
            Assert.Equal("2", f.Main.Constants.Single(a => a.Tag == create.CurrentTag).Value.StringValue);

            editor.Undo(1);
            // A single Undo reverts both steps, unbinding the shape and leaving only task1 and its
            // constant.
            Assert.Null(shape.Data);
            Assert.Null(owner);
            Assert.Equal(new[] { task1 }, f.Main.Tags);
            Assert.Single(f.Main.Constants);
        }

        /// <summary>
        /// Moving order 4 to 1 shifts orders 1 to 3 up by one, giving 2,3,4,1,5; moving 2 to 5
        /// shifts orders 3 to 5 down by one, giving 1,5,2,3,4.
        /// </summary>
        [Theory]
        [InlineData(4, 1, "2,3,4,1,5")]
        [InlineData(2, 5, "1,5,2,3,4")]
        public void ChangeTagOrder_ShiftsTheBlocksBetween(int from, int to, string orders)
        {
            var f = new DbFixture();
            var editor = NewEditor(out _);
            for (int i = 0; i < 5; i++)
                f.AddTag(f.Main, f.And);
            var tag = f.Main.Tags[from - 1];

            editor.PushCommand(new ChangeTagOrderCommand(editor, f.Db, f.Main, "", tag, (ushort)to));
            Assert.Equal(orders, string.Join(",", f.Main.Tags.Select(a => a.Order)));
            editor.Undo(1);
            Assert.Equal("1,2,3,4,5", string.Join(",", f.Main.Tags.Select(a => a.Order)));
        }

        [Fact]
        public void CreateConstant_OnAHeldConstant_ChangesItAndBack()
        {
            var f = new DbFixture();
            var editor = NewEditor(out _);
            var and = f.AddTag(f.Main, f.And);
            var mode = f.AddConstant(f.Main, and, f.AndMode, 1);

            // A second constant for a property the tag already holds changes the held constant in
            // place instead of adding another.
            editor.PushCommand(new CreateConstantCommand(editor, f.Db, f.Main, "", and, f.AndMode, new ConstantValue(2, ConstantTypes.Byte)));
            Assert.Same(mode, f.Main.Constants.Single());
            Assert.Equal("2", mode.Value.StringValue);
            editor.Undo(1);
            Assert.Equal("1", mode.Value.StringValue);
        }
    }
}
