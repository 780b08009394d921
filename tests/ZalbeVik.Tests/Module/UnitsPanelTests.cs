using System.Linq;
using Avalonia.Headless.XUnit;
using Drawio.Shapes;
using IxmeDex.Core;
using IxmeDex.DbAccess;
using Xunit;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Tests.Module
{
    public class UnitsPanelTests
    {
        /// <summary>
        /// A Task and a GT block drawn and created with the template's defaults; the GT's parameter
        /// edited in the units panel is stored, and undone with the module's Undo; a refused entry
        /// leaves the row showing the stored value.
        /// </summary>
        [AvaloniaFact]
        public void ParameterEdit_IsStoredAndUndone()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("units");
            var editor = module.Editor;
            ModuleHost.CreateTaskAnd(editor, "GT");

            var units = host.PanelModel<UnitViewModel>();
            Assert.Equal("GT", units.SelectedUnit.Tag.UnitType.Label);
            var tag = units.SelectedUnit.Tag;
            Assert.Equal("2", editor.Document.Chain.Constants.Single(c => c.Tag == tag && c.TemplProperty.Label == "BType").Value.StringValue);
            var row = units.Parameters.First(p => p.Label == "B");
            Assert.Equal("0", ModuleHost.ShownAfterEntry(row, "Value", "abc"));
            row.Value = "42";

            Parameter stored = editor.Document.Chain.Parameters.Single(p => p.Tag == tag && p.TemplProperty.Label == "B");
            Assert.Equal(42, stored.Value.Value);
            Assert.Empty(host.Messages);

            module.EditUndo();
            Assert.Equal("0", editor.Document.Chain.Parameters.Single(p => p.Tag == tag && p.TemplProperty.Label == "B").Value.StringValue);

            // Rows the panel has dropped no longer follow the device link.
            int raised = 0;
            row.PropertyChanged += (s, e) => raised++;
            editor.SelectShape(editor.ActivePage.Shapes.First());
            module.CommDevice.Stop();
            Assert.Equal(0, raised);
            module.FileClose();
        }

        /// <summary>
        /// A character shown as a list (an enum view on DI's Name): picking an item stores it, and
        /// the row reads the stored character back as its item.
        /// </summary>
        [AvaloniaFact]
        public void ListCharacter_StoresAndReadsBackTheItem()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("listchar");
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            var di = types.First(t => t.Label == "DI");
            var name = di.TemplCharacters.Single();
            var template = editor.DBService.Data.Template;
            template.ViewCtrls.Add(new ViewCtrlItem { OwnerTempl = name, Items = { new ViewCtrlCmdItem { Kind = ViewCtrlKinds.Enum, Val = "" } } });
            template.Enums.Add(new EnumItem { OwnerTempl = name, Value = "", Descrition = "none" });
            template.Enums.Add(new EnumItem { OwnerTempl = name, Value = "pump", Descrition = "Pump" });
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(di);
            var units = host.PanelModel<UnitViewModel>();

            var row = Assert.IsType<ListCharacterViewModel>(units.Characters.Single());
            row.Value = row.Items.Single(i => i.enumItem.Value == "pump");
            Assert.Equal("pump", editor.Document.Chain.Characters.Single(c => c.Tag == units.SelectedUnit.Tag).Value);
            row = Assert.IsType<ListCharacterViewModel>(units.Characters.Single());
            Assert.Equal("pump", ((ItemEnumView)row.Value).enumItem.Value);

            row.Value = row.Items.Single(i => i.enumItem.Value == "");
            Assert.DoesNotContain(editor.Document.Chain.Characters, c => c.Tag == units.SelectedUnit.Tag);
            module.FileClose();
        }

        /// <summary>
        /// Order 0 is refused; a too big order is clamped to the last one with a warning; the box
        /// shows the stored order after each.
        /// </summary>
        [AvaloniaTheory]
        [InlineData("0", 2, 2)]
        [InlineData("99", 2, 3)]
        [InlineData("99", 3, 3)]
        [InlineData("1", 3, 1)]
        public void Order_ZeroRefused_TooBigClamped(string entry, int unit, int expected)
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("order" + entry + unit);
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            for (int i = 0; i < 2; i++)
            {
                editor.DrawRectangle(200, 20 + 100 * i, 80, 40, true, 0, 0);
                editor.CreateUnit(types.First(t => t.Label == "AND"));
            }
            var tag = editor.Document.Chain.Tags.Single(t => t.Order == unit);
            var shape = editor.ActivePage.Shapes.First(s => s.Data == tag);
            editor.SelectShape(shape);
            var units = host.PanelModel<UnitViewModel>();
            var history = host.PanelModel<HistoryViewModel>();
            int steps = history.UndoCommands.Count;

            Assert.Equal(expected.ToString(), ModuleHost.ShownAfterEntry(units, "Order", entry));
            Assert.Equal(expected, tag.Order);
            Assert.Equal(expected.ToString(), units.Order);
            Assert.Equal(steps + (expected == unit ? 0 : 1), history.UndoCommands.Count);
            module.FileClose();
        }

        /// <summary>
        /// Changing GT's BType, on which the B parameter depends, asks first: No keeps both, Yes
        /// changes the constant and converts the parameter.
        /// </summary>
        [AvaloniaTheory]
        [InlineData(false)]
        [InlineData(true)]
        public void DependentParameters_ConvertedOnlyOnYes(bool yes)
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("dependent" + yes);
            var editor = module.Editor;
            ModuleHost.CreateTaskAnd(editor, "GT");
            var units = host.PanelModel<UnitViewModel>();
            var tag = units.SelectedUnit.Tag;
            var chain = editor.Document.Chain;
            var before = chain.Parameters.Single(p => p.Tag == tag).Value.DataType;

            host.Answer = yes ? ShowMessageResult.Yes : ShowMessageResult.No;
            var row = Assert.IsType<ListConstantViewModel>(units.Constants.Single(c => c.Label == "BType"));
            row.Value = row.Items.First(i => i.enumItem.Value != "2" && i.enumItem.Value != "0");
            host.Answer = ShowMessageResult.Yes;

            Assert.Single(host.Messages);
            var bType = chain.Constants.Single(c => c.Tag == tag && c.TemplProperty.Label == "BType").Value.StringValue;
            Assert.Equal(yes, bType != "2");
            Assert.Equal(yes, chain.Parameters.Single(p => p.Tag == tag).Value.DataType != before);
            module.FileClose();
        }

        /// <summary>
        /// A link from DI's OUT to DO's IN: selecting its connector shows it, and so does the undo
        /// of a shape drawn after (as the undo of the link shows DO); the Inversion check sets prep
        /// flag 0 and draws the mark, and the quality checks build the mask.
        /// </summary>
        [AvaloniaFact]
        public void Link_InversionAndQualityMask()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("link");
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            var units = host.PanelModel<UnitViewModel>();
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            editor.DrawRectangle(20, 200, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "DI"));
            units.Outputs.Single().Checked = true;
            editor.DrawRectangle(300, 200, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "DO"));
            units.Inputs.Single().Checked = true;
            var jacks = editor.ActivePage.Shapes.Where(s => s.Childs != null).SelectMany(s => s.Childs).OfType<JackShape>().ToList();
            Assert.Equal(2, jacks.Count);

            var doTag = units.SelectedUnit.Tag;
            var conn = editor.DrawConnector(jacks[0], jacks[1], null);
            Assert.NotNull(conn);
            var link = Assert.Single(editor.Document.Chain.Associations);
            // Undo of the drawn link shows the block selected before it again.
            module.EditUndo();
            Assert.Same(doTag, units.SelectedUnit?.Tag);
            module.EditRedo();
            editor.SelectShape(conn);
            var ass = units.AssViewModel;
            Assert.Same(link, ass.SelectedConn);
            editor.DrawRectangle(500, 20, 40, 40, true, 0, 0);
            module.EditUndo();
            Assert.Same(link, ass.SelectedConn);

            ass.PrepFlagsCheckList[0].Checked = true;
            Assert.Equal(1, (int)link.PrepFlags);
            Assert.NotNull(conn.inversion);
            ass.QualityMaskCheckList[0].Checked = true;
            ass.QualityMaskCheckList[3].Checked = true;
            Assert.Equal(9, (int)link.QualityMask);
            Assert.Equal("0x0009", ass.QualityMask);

            module.EditUndo();
            Assert.Equal(1, (int)link.QualityMask);
            module.FileClose();
        }

        /// <summary>
        /// Constant rows of SYSTEM: hex text is read as hex, plain text as decimal, and a blank
        /// entry clears the value to 0.
        /// </summary>
        [AvaloniaTheory]
        [InlineData("NodeAddress", "$20", "32")]
        [InlineData("NodeAddress", " ", "0")]
        [InlineData("CycleTime", "250", "250")]
        [InlineData("CycleTime", "", "0")]
        public void ConstantEdit_HexTextAndBlank(string label, string entry, string stored)
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("const" + label + stored);
            var editor = module.Editor;
            ModuleHost.CreateTaskAnd(editor, "SYSTEM");
            var units = host.PanelModel<UnitViewModel>();
            var tag = units.SelectedUnit.Tag;

            units.Constants.Single(c => c.Label == label).Value = entry;
            var constant = editor.Document.Chain.Constants.SingleOrDefault(c => c.Tag == tag && c.TemplProperty.Label == label);
            Assert.Equal(stored, constant?.Value.StringValue ?? "0");
            Assert.Empty(host.Messages);
            module.FileClose();
        }

        /// <summary>
        /// The type picker is enabled on the first shape of a new project. Create is refused with
        /// a reason for two selected shapes, and without a Task block the unit is not created and
        /// an error box says why.
        /// </summary>
        [AvaloniaFact]
        public void RefusedUnit_HintAndNoTaskError()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("refused");
            var editor = module.Editor;
            var and = editor.GetTagTypes().First(t => t.Label == "AND");
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            Assert.True(host.PanelModel<UnitViewModel>().IsEnabledUnitTypes);
            editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);
            editor.SelectShapes(editor.ActivePage.Shapes.ToArray());
            string hint = null;
            Assert.False(editor.CreateUnit_CanExecute(and, h => hint = h));
            Assert.Equal(ZalbeVik.Module.Culture.Strings.ShapeMoreSelectedMessage, hint);

            editor.SelectShape(editor.ActivePage.Shapes[0]);
            Assert.True(editor.CreateUnit_CanExecute(and, h => hint = h));
            editor.CreateUnit(and);
            Assert.Equal(ZalbeVik.Module.Culture.Strings.MessageErrorTaskNotFind, Assert.Single(host.Messages));
            Assert.Empty(editor.Document.Chain.Tags);
            module.FileClose();
        }
    }
}
