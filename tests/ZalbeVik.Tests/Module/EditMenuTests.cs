using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using IxmeDex.Core;
using IxmeDex.DbAccess;
using Xunit;
using ZalbeVik.Module.ViewModels;
using ModuleClass = ZalbeVik.Module.Module;

namespace ZalbeVik.Tests.Module
{
    /// <summary> The Edit menu of an open project, through the module's Edit commands </summary>
    public class EditMenuTests
    {
        private static GenericTag AddBlock(ModuleClass module, string label, double x)
        {
            module.Editor.DrawRectangle(x, 20, 80, 40, true, 0, 0);
            module.Editor.CreateUnit(module.Editor.GetTagTypes().First(t => t.Label == label));
            return (GenericTag)module.Editor.Selected.Single().Data;
        }

        private static void Select(ModuleClass module, params GenericTag[] tags)
            => module.Editor.SelectShapes(module.Editor.ActivePage.Shapes.Where(s => tags.Contains(s.Data)).ToArray());

        private static byte TaskNumber(ModuleClass module, GenericTag tag)
            => System.Convert.ToByte(module.Document.Chain.Constants.Single(c => c.Tag == tag && c.TemplProperty.Num == 1).Value);

        /// <summary>
        /// Two Task blocks cut and pasted back at once get new IDs, new orders after the highest
        /// one and two different free task numbers; one Undo takes the paste away. With every task
        /// number taken, a further paste is refused. Redo of an undone paste shows the pasted block
        /// in the Units panel.
        /// </summary>
        [AvaloniaFact]
        public void CutPaste_GivesNewIdsOrdersAndTaskNumbers()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("paste");
            var first = AddBlock(module, "Task", 20);
            var second = AddBlock(module, "Task", 150);
            var third = AddBlock(module, "Task", 280);
            var tags = module.Document.Chain.Tags;

            Select(module, second, third);
            module.EditCut();
            Assert.Equal(new[] { first }, tags);
            module.EditPaste();

            Assert.Empty(host.Messages);
            var pasted = module.Editor.Selected.Select(s => s.Data).OfType<GenericTag>().ToList();
            Assert.Equal(2, pasted.Count);
            Assert.Equal(3, tags.Count);
            Assert.Equal(3, tags.Select(t => t.ID).Distinct().Count());
            Assert.Equal(new[] { 2, 3 }, pasted.Select(t => (int)t.Order).OrderBy(o => o));
            Assert.Equal(new byte[] { 1, 2, 3 }, tags.Select(t => TaskNumber(module, t)).OrderBy(n => n));

            module.EditPaste();
            Assert.Equal(3, tags.Count);

            module.EditUndo();
            Assert.Equal(new[] { first }, tags);

            Select(module, first);
            module.EditCopy();
            module.EditPaste();
            module.EditUndo();
            module.EditRedo();
            var redone = (GenericTag)module.Editor.Selected.Single().Data;
            Assert.Same(redone, host.PanelModel<UnitViewModel>().SelectedUnit?.Tag);
            module.FileClose();
        }

        /// <summary>
        /// With the limit of three Task blocks reached by pastes, a rectangle drawn and undone is
        /// redone: Redo looks at the command after the current one, not at the oldest pastes.
        /// </summary>
        [AvaloniaFact]
        public void Redo_AtTheTaskLimit_RedoesTheRectangle()
        {
            var host = ModuleHost.Get();
            var source = host.NewModule("tasksource");
            Select(source, AddBlock(source, "Task", 20));
            source.EditCopy();
            source.FileClose();

            var module = host.NewModule("redo");
            for (int i = 0; i < 3; i++)
                module.EditPaste();
            module.Editor.DrawRectangle(300, 200, 80, 40, false, 0, 0);
            int shapes = module.Editor.ActivePage.Shapes.Count;
            module.EditUndo();
            Assert.True(module.EditRedoCanExecute());
            module.EditRedo();
            Assert.Equal(shapes, module.Editor.ActivePage.Shapes.Count);
            module.FileClose();
        }

        /// <summary>
        /// Copy takes a link only with both its blocks: the pair and its link pasted bring a new
        /// link between the copies; one block with the link brings none.
        /// </summary>
        [AvaloniaFact]
        public void CopyPaste_LinkOnlyWithBothEnds()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("copylink");
            var editor = module.Editor;
            AddBlock(module, "Task", 20);
            var a = AddBlock(module, "AND", 150);
            var output = editor.AddOutput(new ConnectionPoint(a, a.UnitType.TemplOutputs[0]));
            var b = AddBlock(module, "AND", 300);
            var input = editor.AddInput(new ConnectionPoint(b, b.UnitType.TemplInputs[0]));
            var conn = editor.DrawConnector(output, input, null);
            var links = module.Document.Chain.Associations;
            Assert.Single(links);

            module.Editor.SelectShapes(module.Editor.ActivePage.Shapes.Where(s => s == conn || s.Data == a || s.Data == b).ToArray());
            module.EditCopy();
            module.EditPaste();
            Assert.Equal(5, module.Document.Chain.Tags.Count);
            var link = links[1];
            Assert.DoesNotContain(link.Source, new[] { a, b });
            Assert.DoesNotContain(link.Destination, new[] { a, b });
            Assert.Contains(module.Editor.ActivePage.Shapes, s => s != conn && s.Data == link);
            module.EditPaste();
            Assert.Equal((7, 3), (module.Document.Chain.Tags.Count, links.Count));
            Assert.Equal(7, module.Document.Chain.Tags.Select(t => t.ID).Distinct().Count());

            module.Editor.SelectShapes(module.Editor.ActivePage.Shapes.Where(s => s == conn || s.Data == a).ToArray());
            module.EditCopy();
            module.EditPaste();
            Assert.Equal(8, module.Document.Chain.Tags.Count);
            Assert.Equal(3, links.Count);
            Assert.Empty(host.Messages);
            module.FileClose();
        }

        /// <summary>
        /// Delete of a Task whose number another block uses asks OK/Cancel (Cancel keeps it); the
        /// last Task while other blocks remain stays, with an error in the log. Undo and Redo
        /// follow; Select all takes every top-level shape.
        /// </summary>
        [AvaloniaFact]
        public void Delete_RiskyDeleteAsks_LastTaskStays()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("delete");
            var task1 = AddBlock(module, "Task", 20);
            var task2 = AddBlock(module, "Task", 150);
            AddBlock(module, "GT", 280);
            var tags = module.Document.Chain.Tags;

            Select(module, task1);
            foreach (var answer in new[] { ShowMessageResult.Cancel, ShowMessageResult.Ok })
            {
                host.Answer = answer;
                try
                {
                    module.EditDelete();
                }
                finally
                {
                    host.Answer = ShowMessageResult.Yes;
                }
                Assert.Equal(answer == ShowMessageResult.Cancel, tags.Contains(task1));
            }
            Assert.Equal(2, host.Messages.Count);

            Select(module, task2);
            module.EditDelete();
            Assert.Contains(task2, tags);
            Assert.Equal(2, host.Messages.Count);
            Assert.Contains(((LogViewModel)module.LogService).LogItems, i => i.Text.Contains(ZalbeVik.Module.Culture.Strings.MessageErrorCannotDeleteTask));

            module.EditUndo();
            Assert.Contains(task1, tags);
            module.EditRedo();
            Assert.DoesNotContain(task1, tags);
            module.EditSelectAll();
            Assert.Equal(module.Editor.ActivePage.Shapes.Where(s => s.Parent == null && s.Group == null), module.Editor.Selected);
            module.FileClose();
        }

        /// <summary>
        /// Paste refused as a whole: a block into a project without a Task (error box), a block
        /// type the project's template lacks (reason in the log).
        /// </summary>
        [AvaloniaTheory]
        [InlineData("GT", false, 1)]
        [InlineData("AO", true, 0)]
        public async Task Paste_Impossible_IsRefused(string label, bool targetHasTask, int boxes)
        {
            var host = ModuleHost.Get();
            var vm = new HomeNewViewModel(host) { ProjectPath = host.Folder, ProjectName = "zv200-" + label };
            vm.SelectedDevice = "ZV-200";
            vm.SelectedDeviceVesrion = "1.0";
            await vm.CreateCommand.Execute();
            var source = Assert.IsType<ModuleClass>(host.Loaded.Last());
            AddBlock(source, "Task", 20);
            Select(source, AddBlock(source, label, 150));
            source.EditCopy();
            source.FileClose();

            var target = host.NewModule("pasteinto-" + label);
            if (targetHasTask)
                AddBlock(target, "Task", 20);
            int shapes = target.Editor.ActivePage.Shapes.Count;
            host.Messages.Clear();
            target.EditPaste();

            Assert.Equal(boxes, host.Messages.Count);
            Assert.Equal(targetHasTask ? 1 : 0, target.Document.Chain.Tags.Count);
            Assert.Equal(shapes, target.Editor.ActivePage.Shapes.Count);
            Assert.Contains(((LogViewModel)target.LogService).LogItems, i => i.Text.Contains(ZalbeVik.Module.Culture.Strings.MessageWarningPasteCancel));
            host.Answer = ShowMessageResult.No;
            try
            {
                target.FileClose();
            }
            finally
            {
                host.Answer = ShowMessageResult.Yes;
            }
        }
    }
}
