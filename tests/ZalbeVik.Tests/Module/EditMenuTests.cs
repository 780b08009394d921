using System.Linq;
using Avalonia.Headless.XUnit;
using IxmeDex.DbAccess;
using Xunit;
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

        private static byte TaskNumber(ModuleClass module, GenericTag tag)
            => System.Convert.ToByte(module.Document.Chain.Constants.Single(c => c.Tag == tag && c.TemplProperty.Num == 1).Value);

        /// <summary>
        /// Two Task blocks cut and pasted back at once get new IDs, new orders after the highest
        /// one and two different free task numbers; one Undo takes the paste away. With every task
        /// number taken, a further paste is refused.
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

            module.Editor.SelectShapes(module.Editor.ActivePage.Shapes.Where(s => s.Data == second || s.Data == third).ToArray());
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
            module.FileClose();
        }
    }
}
