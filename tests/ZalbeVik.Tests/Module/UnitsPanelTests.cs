using System.Linq;
using Avalonia.Headless.XUnit;
using IxmeDex.DbAccess;
using Xunit;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Tests.Module
{
    public class UnitsPanelTests
    {
        /// <summary>
        /// A Task and a GT block drawn and created with the template's defaults; the GT's parameter
        /// edited in the units panel is stored, and undone with the module's Undo.
        /// </summary>
        [AvaloniaFact]
        public void ParameterEdit_IsStoredAndUndone()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("units");
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "GT"));

            var units = host.PanelModel<UnitViewModel>();
            Assert.Equal("GT", units.SelectedUnit.Tag.UnitType.Label);
            var tag = units.SelectedUnit.Tag;
            Assert.Equal("2", editor.Document.Chain.Constants.Single(c => c.Tag == tag && c.TemplProperty.Label == "BType").Value.StringValue);
            var row = units.Parameters.First(p => p.Label == "B");
            row.Value = "42";

            Parameter stored = editor.Document.Chain.Parameters.Single(p => p.Tag == tag && p.TemplProperty.Label == "B");
            Assert.Equal(42, stored.Value.Value);
            Assert.Empty(host.Messages);

            module.EditUndo();
            Assert.Equal("0", editor.Document.Chain.Parameters.Single(p => p.Tag == tag && p.TemplProperty.Label == "B").Value.StringValue);
            module.FileClose();
        }
    }
}
