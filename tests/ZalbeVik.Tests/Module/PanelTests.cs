/*
 * Headless Avalonia tests that drive the panels of an open project through their view models and
 * check both the panel's collections and the underlying document. Each test takes the shared host
 * from ModuleHost.Get(), creates a named project with NewModule, works on it, and ends by closing
 * what it opened with FileClose. The host also stands in for the user. A path queued on host.Files
 * is what the next file dialog returns. host.Answer is the reply to a question box. host.Messages
 * collects the message boxes shown, and the tests check that it stays empty where none is
 * expected. Panel models come from host.PanelModel<T>() once the project exists, and undo is
 * checked through module.EditUndo so that document and panel are seen to agree.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Drawio.Shapes;
using IxmeDex.DbAccess;
using Xunit;
using ZalbeVik.Module;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Tests.Module
{
    /// <summary> The library, macro type, history and log panels of an open project </summary>
    public class PanelTests
    {
        /// <summary>
        /// Runs on the headless Avalonia UI thread that Avalonia.Headless.XUnit provides, so view
        /// models and controls can be used without a desktop.
        /// </summary>
        [AvaloniaFact]
        public async Task Library_BookAndStencil_NewRenameDeleteAndUndo()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("library");
            string answer = null;
            // The first lambda answers the book-name prompt by reading the captured variable
            // answer when it is called, so setting answer before a command decides the name it
            // gets. The second lambda returns a fixed 1x1, 96 dpi bitmap whatever it is passed.
            var lib = new LibraryViewModel(module, () => Task.FromResult(answer), s => new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96)),
                host, module.LogService, null);
            // The project may start with books of its own, so the counts below are checked
            // relative to this one.
            int before = lib.Books.Count;

            // The proposed new name is what the prompt will return, so the created book must carry
            // exactly this title.
            answer = lib.GetNewBookName();
            // The command's result is itself a task: the first await gets it from the observable
            // and the second waits for the work it started.
            await await lib.NewBookCommand.Execute();
            Assert.Equal(before + 1, lib.Books.Count);
            Assert.Equal(answer, lib.SelectedBook.Title);
            // Once a book uses the name, the same name no longer validates.
            Assert.False(lib.ValidateBookName(answer));

            // The rectangle gives the page content that the stencil created next can be made from.
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            lib.SelectedBook.AddStencil("Stencil 1");
            var stencil = Assert.Single(lib.SelectedBook.Stencils);
            Assert.Equal("Stencil 1", stencil.Title);
            // DeleteStencilCommand works on the book's Current stencil, so it must be set first.
            lib.SelectedBook.Current = stencil;
            await lib.DeleteStencilCommand.Execute();
            Assert.Empty(lib.SelectedBook.Stencils);
            // Both the document's stencil list and the panel's Stencils collection are checked
            // after undo, because each is kept separately and both must come back.
            module.EditUndo();
            Assert.Single(lib.SelectedBook.Book.stencils);
            Assert.Single(lib.SelectedBook.Stencils);

            lib.SetBookNameEditMode(true);
            // The surrounding spaces are trimmed on rename: "  Renamed " becomes "Renamed" in both
            // the panel and the document library.
            lib.NewBookName = "  Renamed ";
            lib.RenameBook();
            Assert.Equal("Renamed", lib.SelectedBook.Title);
            Assert.Contains(module.Document.Library.books, b => b.Title == "Renamed");

            // Deleting the selected book brings the count back to the starting value.
            await lib.DelBookCommand.Execute();
            Assert.Equal(before, lib.Books.Count);
            Assert.DoesNotContain(module.Document.Library.books, b => b.Title == "Renamed");

            // Undo restores the book in the document and makes it the panel's selected book again.
            module.EditUndo();
            Assert.Contains(module.Document.Library.books, b => b.Title == "Renamed");
            Assert.Equal("Renamed", lib.SelectedBook.Title);
            module.FileClose();
        }

        /// <summary>
        /// Import from another project's file: outside a desktop lifetime no dialog is shown and the
        /// whole library (the virtual first entry) comes over. Made right after a save, it leaves
        /// the project modified.
        /// </summary>
        [AvaloniaFact]
        public async Task Library_ImportsTheBooksOfAnotherProject()
        {
            // The source project gets one book named "Shared book" from its prompt. It is then
            // saved and closed, so its file on disk is what the import reads.
            var host = ModuleHost.Get();
            var source = host.NewModule("libsource");
            var sourceLib = new LibraryViewModel(source, () => Task.FromResult("Shared book"), s => null, host, source.LogService, null);
            await await sourceLib.NewBookCommand.Execute();
            Assert.True(source.FileSave());
            source.FileClose();

            var module = host.NewModule("libimport");
            // Drawing and then saving leaves the project unmodified, so FileSaveCanExecute being
            // true afterwards can only come from the import.
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            Assert.True(module.FileSave());
            var lib = new LibraryViewModel(module, () => Task.FromResult<string>(null), s => null, host, module.LogService, null);
            // The queued path is what the import's file dialog returns.
            host.Files.Enqueue(source.FullFilePath);
            await await lib.ImportBookCommand.Execute();
            Assert.True(module.FileSaveCanExecute());

            Assert.Contains(lib.Books, b => b.Title == "Shared book");
            Assert.Contains(module.Document.Library.books, b => b.Title == "Shared book");
            // The import shows no message box.
            Assert.Empty(host.Messages);
            module.FileClose();
        }

        [AvaloniaFact]
        public async Task MacroType_CreateAndRename_DuplicateLabelRefused()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("macro");
            // The panel model is taken after the project is created, so its commands act on that
            // project.
            var macros = host.PanelModel<MacroTypeViewModel>();

            // Creating a template adds one template document and opens one child tab. The tab's
            // title ends with a backslash and the template's label.
            await macros.CreateMacroTemplateCommand.Execute();
            var item = Assert.Single(macros.MacroTypes);
            Assert.Single(module.Document.MacroTemplDocuments);
            Assert.EndsWith("\\" + item.MacroTypeLabel, Assert.Single(module.ChildModules).Title);

            // Setting label and name on the panel item writes through to the macro type, and the
            // child tab's title follows the new label.
            item.MacroTypeLabel = "MyMacro";
            item.MacroTypeName = "My macro";
            Assert.Equal("MyMacro", item.MacroType.Label);
            Assert.Equal("My macro", item.MacroType.Name);
            Assert.EndsWith("\\MyMacro", module.ChildModules[0].Title);

            // ShownAfterEntry enters a value into the property and returns what the item then
            // shows. "AND", the label of a block type used elsewhere in these tests, is refused
            // and "MyMacro" stays; a blank name is refused the same way.
            Assert.Equal("MyMacro", ModuleHost.ShownAfterEntry(item, "MacroTypeLabel", "AND"));
            Assert.Equal("MyMacro", item.MacroType.Label);
            Assert.Equal("My macro", ModuleHost.ShownAfterEntry(item, "MacroTypeName", " "));

            // Only the last accepted change, the name, is undone; the label set before it stays
            // "MyMacro".
            module.EditUndo();
            Assert.Equal("MyMacro", item.MacroType.Label);
            Assert.NotEqual("My macro", item.MacroType.Name);
            module.FileClose();
        }

        [AvaloniaFact]
        public async Task History_UndoAndRedoSeveralSteps()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("history");
            // Three rectangles at x = 10, 110 and 210 give three undo steps.
            for (int i = 0; i < 3; i++)
                module.Editor.DrawRectangle(10 + 100 * i, 10, 50, 30, false, 0, 0);
            var history = host.PanelModel<HistoryViewModel>();
            Assert.Equal(3, history.UndoCommands.Count);

            // Undoing two steps at once: 3 undo steps become 1, 2 become redo steps, and 1 of the
            // 3 shapes is left.
            history.SelectedUndoCount = 2;
            await history.UndoSomeCommand.Execute();
            Assert.Single(history.UndoCommands);
            Assert.Equal(2, history.RedoCommands.Count);
            Assert.Single(module.Editor.ActivePage.Shapes);

            // Redoing one step: 2 undo steps and 2 shapes again.
            history.SelectedRedoCount = 1;
            await history.RedoSomeCommand.Execute();
            Assert.Equal(2, history.UndoCommands.Count);
            Assert.Equal(2, module.Editor.ActivePage.Shapes.Count);
            module.FileClose();
        }

        [AvaloniaFact]
        public async Task Log_FilterByType_AndSaveAsCsv()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("log");
            var log = host.PanelModel<LogViewModel>();
            log.Info(this, "first info");
            log.Error(this, "an error");
            Assert.Equal(2, log.LogItems.Count);
            // The error, added last, is item 0, so the list shows the newest entry first.
            Assert.Contains("an error", log.LogItems[0].Text);

            // With errors unchecked, ErrorCommand re-filters the list and only the info entry
            // stays.
            log.ErrorChecked = false;
            await log.ErrorCommand.Execute();
            Assert.Single(log.LogItems);
            Assert.True(log.LogItems[0].IsInfo);

            // The queued path is where the CSV goes. It holds 2 lines though only 1 item is shown,
            // so the save writes every entry, each with a ';' separator, newest first.
            string csv = Path.Combine(host.Folder, "log.csv");
            host.Files.Enqueue(csv);
            await log.SaveCommand.Execute();
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.Contains(";", l));
            Assert.Contains("an error", lines[0]);

            // RestoreAll clears the filter and both entries are listed again.
            await log.RestoreAllCommand.Execute();
            Assert.Equal(2, log.LogItems.Count);
            module.FileClose();
        }

        /// <summary>
        /// Importing the library of a project whose macro template has the same label as one here:
        /// outside a desktop lifetime the clash takes the default answer, add as new, and the
        /// imported template gets a new label; the Library and Macro types panels list the import.
        /// The imported stencil's block counts as a use of the new template, not of the old label's.
        /// Once that template is deleted all the same, the imported stencil of its block (which,
        /// like one read from a file, has no source block) is refused with a logged reason.
        /// </summary>
        [AvaloniaFact]
        public async Task Library_ImportWithTemplateClash_AddsTheTemplateAsNew()
        {
            var host = ModuleHost.Get();
            var source = host.NewModule("clashsource");
            // The source project's template is created first, and its label is read back from the
            // template document's chain.
            await host.PanelModel<MacroTypeViewModel>().CreateMacroTemplateCommand.Execute();
            string label = source.Document.MacroTemplDocuments.Single().Chain.MacroTagType.Label;
            // The helper is given the template's label, so the block it adds and the stencil
            // "Macro" made from it next refer to this template.
            ModuleHost.CreateTaskAnd(source.Editor, label);
            var sourceLib = new LibraryViewModel(source, () => Task.FromResult("Clash book"), s => new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96)),
                host, source.LogService, null);
            await await sourceLib.NewBookCommand.Execute();
            sourceLib.SelectedBook.AddStencil("Macro");
            Assert.True(source.FileSave());
            source.FileClose();

            var module = host.NewModule("clashimport");
            var macros = host.PanelModel<MacroTypeViewModel>();
            // The importing project creates its own template, which gets the same label as the
            // source's, so the import meets a clash.
            await macros.CreateMacroTemplateCommand.Execute();
            var lib = new LibraryViewModel(module, () => Task.FromResult<string>(null), s => new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96)),
                host, module.LogService, null);
            host.Files.Enqueue(source.FullFilePath);
            await await lib.ImportBookCommand.Execute();

            var labels = module.Document.MacroTemplDocuments.Select(d => d.Chain.MacroTagType.Label).OrderBy(l => l).ToList();
            // Sorted labels: with a label X the list is X and X_, so the imported template was
            // added with an underscore appended.
            Assert.Equal(new[] { label, label + "_" }, labels);
            Assert.Contains(lib.Books, b => b.Title == "Clash book");
            Assert.Contains(macros.MacroTypes, m => m.MacroTypeLabel == label + "_");
            Assert.Empty(host.Messages);

            // The local template is unused and may be deleted; the imported one is used by the
            // stencil's block, so delete stays disabled for it.
            macros.SelectedMacroType = macros.MacroTypes.Single(m => m.MacroTypeLabel == label);
            Assert.True(await ModuleHost.CanExecuteBecomes(macros.DeleteMacroTemplateCommand.CanExecute, true));
            macros.SelectedMacroType = macros.MacroTypes.Single(m => m.MacroTypeLabel == label + "_");
            Assert.True(await ModuleHost.CanExecuteBecomes(macros.DeleteMacroTemplateCommand.CanExecute, false));
            // Called directly, so the deletion happens even though the command is disabled for the
            // selected template.
            module.DeleteMacroTemplate();
            var editor = module.Editor;
            ModuleHost.CreateTaskAnd(editor, label);
            int shapes = editor.ActivePage.Shapes.Count;
            var log = host.PanelModel<LogViewModel>();
            // Placing the stencil whose block refers to the deleted template adds no shape.
            editor.AddStencil(module.Document.Library.books.Single(b => b.Title == "Clash book").stencils.Single(), new global::Drawio._Point(300, 200));
            Assert.Equal(shapes, editor.ActivePage.Shapes.Count);
            // The logged error is InvalidUntypeError formatted with the imported template's label.
            Assert.Contains(log.LogItems, i => i.IsError && i.Text.Contains(string.Format(ZalbeVik.Module.Culture.Strings.InvalidUntypeError, label + "_")));
            module.FileClose();
        }

        /// <summary>
        /// A template placed as a unit in the main chain cannot be deleted and Info lists the use;
        /// once unused it is deleted with its tab, and then an undo of the whole history, which
        /// would bring the deleted unit back, is refused.
        /// </summary>
        [AvaloniaFact]
        public async Task MacroType_DeleteOnlyUnused_InfoListsUses()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("macrouse");
            var macros = host.PanelModel<MacroTypeViewModel>();
            await macros.CreateMacroTemplateCommand.Execute();
            var macroType = module.Document.MacroTemplDocuments.Single().Chain.MacroTagType;
            var editor = module.Editor;
            // The helper leaves the new block selected, which the EditDelete below relies on.
            ModuleHost.CreateTaskAnd(editor, macroType.Label);

            Assert.Same(macroType, macros.SelectedMacroType.MacroType);
            // While the block uses the template, delete is disabled and the info view lists one
            // reference.
            Assert.True(await ModuleHost.CanExecuteBecomes(macros.DeleteMacroTemplateCommand.CanExecute, false));
            var info = new MacroTypeInfoViewModel(module, (TemplMacroTagType)macroType);
            Assert.Single(info.MacroReferences);

            // Deleting the selected block removes the only use, so the info view lists none.
            module.EditDelete();
            Assert.Empty(new MacroTypeInfoViewModel(module, (TemplMacroTagType)macroType).MacroReferences);
            macros.SelectedMacroType = macros.MacroTypes.Single();
            Assert.True(await ModuleHost.CanExecuteBecomes(macros.DeleteMacroTemplateCommand.CanExecute, true));
            // The delete removes the template document, its panel entry and its child tab
            // together.
            await macros.DeleteMacroTemplateCommand.Execute();
            Assert.Empty(module.Document.MacroTemplDocuments);
            Assert.Empty(macros.MacroTypes);
            Assert.Empty(module.ChildModules);
            // Undoing the whole command stack would bring back the block of the deleted template,
            // so it is refused.
            Assert.False(module.EditUndoCanExecute(module.Editor.CommandStack.Size));
            module.FileClose();
        }

        /// <summary>
        /// A jump source on an output and its target on a second page: a page added while the
        /// source is selected is shown with nothing selected; the tree lists the pages, the source
        /// and the unconnected target, follows the editor's selection, a click on the target shows
        /// its page, and with the link switch off a click only highlights. A shape drawn on the
        /// page shown after the source's page keeps that page; in the tree view, one drawn after a
        /// click on the source is the one selected.
        /// </summary>
        [AvaloniaFact]
        public void Jumps_TreeFollowsTheDrawingAndTheSwitch()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("jumps");
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            var first = editor.ActivePage;
            editor.DrawRectangle(20, 200, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "DI"));
            // Checking the DI block's only output gives it the jack that the jump source is
            // attached to.
            host.PanelModel<UnitViewModel>().Outputs.Single().Checked = true;
            var output = editor.ActivePage.Shapes.Where(s => s.Childs != null).SelectMany(s => s.Childs).OfType<JackShape>().Single();
            editor.AddJumpSource(200, 20, output);
            var src = editor.ActivePage.Shapes.OfType<JumpSrcShape>().Single();
            // The new page becomes active with nothing selected, although the source was selected
            // before.
            var second = editor.AddPage(800, 600, "2");
            Assert.Same(second, editor.ActivePage);
            Assert.Empty(editor.Selected);
            var dst = editor.AddJumpDestination(400, 300, src);
            // The tree is read with the first page active: its page node holds the source, whose
            // only child is the target, named JumpNotConnected while unwired.
            editor.ActivePage = first;
            var jumps = host.PanelModel<JumpsViewModel>();

            Assert.Equal(2, jumps.ItemNodes.Count);
            var page = jumps.ItemNodes[0];
            var srcNode = Assert.Single(page.Nodes);
            Assert.Same(src, srcNode.Source);
            var dstNode = Assert.Single(srcNode.Nodes);
            Assert.Same(dst, dstNode.Source);
            Assert.Equal(ZalbeVik.Module.Culture.Strings.JumpNotConnected, dstNode.Name);

            // Selection in the editor moves the tree's SelectedNode.
            editor.SelectShape(src);
            Assert.Same(srcNode, jumps.SelectedNode);
            // Selecting the target's node selects the target and switches the editor to its page,
            // the second.
            dstNode.IsSelected = true;
            Assert.Same(dst, editor.Selected.Single());
            Assert.Same(second, editor.ActivePage);
            Assert.Same(dstNode, jumps.SelectedNode);

            // ReactiveCommand.Execute returns a cold observable that only runs when subscribed to.
            jumps.ExpandAllCommand.Execute().Subscribe();
            Assert.True(page.IsExpanded && srcNode.IsExpanded);
            jumps.CollapseAllCommand.Execute().Subscribe();
            Assert.False(page.IsExpanded);

            // With the switch off, a node click only highlights it: the editor selection stays
            // empty.
            jumps.SwitchOn = false;
            editor.Unselect();
            srcNode.IsSelected = true;
            Assert.Empty(editor.Selected);
            Assert.Same(srcNode, jumps.SelectedNode);

            jumps.SwitchOn = true;
            // With the source selected and the second page shown, drawing there keeps the second
            // page active.
            editor.SelectShape(src);
            editor.ActivePage = second;
            editor.DrawRectangle(500, 100, 40, 40, true, 0, 0);
            Assert.Same(second, editor.ActivePage);

            // The jumps panel's view is found among host.Views by its DataContext and shown in a
            // window, so the tree view control itself takes part.
            var window = new Avalonia.Controls.Window { Content = host.Views.First(v => ((Avalonia.Controls.Control)v).DataContext == jumps) };
            window.Show();
            editor.ActivePage = first;
            jumps.ExpandAllCommand.Execute().Subscribe();
            window.UpdateLayout();
            // With the tree expanded and laid out, clicking the source node selects the source.
            jumps.ItemNodes[0].Nodes.Single().IsSelected = true;
            Assert.Same(src, editor.Selected.Single());
            // A shape drawn after that click is the selection, not the source.
            editor.DrawRectangle(500, 300, 40, 40, true, 0, 0);
            window.UpdateLayout();
            Assert.IsType<RectShape>(editor.Selected.Single());
            // The view is detached from the window before it closes.
            window.Content = null;
            window.Close();
            module.FileClose();
        }

        /// <summary>
        /// A jump target wired to an AND input: the tree names the input and the source's label
        /// lists it, after undo and redo of the link and of its delete too, and in the reopened file.
        /// </summary>
        [AvaloniaFact]
        public void Jumps_WiredTargetShowsItsInput()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("jumpsigns");
            var editor = module.Editor;
            ModuleHost.CreateTaskAnd(editor, "AND");
            var and = (GenericTag)editor.Selected.Single().Data;
            // The jump target will be wired to the AND block's first template input.
            var input = editor.AddInput(new ConnectionPoint(and, and.UnitType.TemplInputs[0]));
            editor.DrawRectangle(20, 300, 80, 40, true, 0, 0);
            editor.CreateUnit(editor.GetTagTypes().First(t => t.Label == "DI"));
            host.PanelModel<UnitViewModel>().Outputs.Single().Checked = true;
            // The extended property pattern picks the DI block's shape, whose only jack becomes
            // the jump source.
            editor.AddJumpSource(400, 300, editor.ActivePage.Shapes.Where(s => s.Data is GenericTag { UnitType.Label: "DI" }).SelectMany(s => s.Childs).OfType<JackShape>().Single());
            var src = editor.ActivePage.Shapes.OfType<JumpSrcShape>().Single();
            var dst = editor.AddJumpDestination(100, 150, src);
            var conn = editor.DrawConnector(dst.Childs.OfType<JackShape>().Single(), input, null);
            // Evaluated at each call, so it reads the tree as it stands after each step: the first
            // page, its one source, and that source's one target.
            string DstNode() => host.PanelModel<JumpsViewModel>().ItemNodes[0].Nodes.Single().Nodes.Single().Name;

            // The target has one sign, holding the input's label; the tree node and the source's
            // label both show it.
            string sign = Assert.Single(dst.Signs);
            Assert.Contains(and.UnitType.TemplInputs[0].Label, sign);
            Assert.Equal((sign, sign), (DstNode(), src.Label.text));
            // The steps undo the link, redo it, delete it and undo the delete, so the connector's
            // presence flips at each step. When it was wired before the step, the tree must show
            // JumpNotConnected and the source its caption; otherwise both show the sign.
            foreach (var step in new Action[] { module.EditUndo, module.EditRedo, () => { editor.SelectShape(conn); module.EditDelete(); }, module.EditUndo })
            {
                bool wired = editor.ActivePage.Shapes.Contains(conn);
                step();
                Assert.Equal(!wired, editor.ActivePage.Shapes.Contains(conn));
                Assert.Equal(wired ? (ZalbeVik.Module.Culture.Strings.JumpNotConnected, src.Caption) : (sign, sign), (DstNode(), src.Label.text));
            }

            // The project is saved, closed and opened again from its file in the host folder.
            // DstNode then reads the reopened project's tree.
            Assert.True(module.FileSave());
            module.FileClose();
            var reopened = ZalbeVik.Module.Module.FileOpen(Path.Combine(host.Folder, "jumpsigns.dlgx"));
            Assert.Equal(sign, DstNode());
            reopened.FileClose();
        }

        /// <summary>An error raises the log panel; clicking its message selects its element.</summary>
        [AvaloniaFact]
        public void Log_ErrorRaisesThePanel_MessageSelectsItsElement()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("logselect");
            var editor = module.Editor;
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(editor.GetTagTypes().First(t => t.Num == 111));
            var shape = editor.Selected.Single();
            // Nothing is selected, so the selection after the log click shows it came from the
            // message.
            editor.Unselect();
            int raised = 0;
            // The handler counts each request to show the log panel.
            module.EventLogVisibleRegistry((s, e) => raised++);
            var log = (LogViewModel)module.LogService;

            log.Info(this, "info");
            Assert.Equal(0, raised);
            // An info entry raises nothing. An error carrying the block's data raises the panel
            // once, and as the newest item it is item 0.
            log.Error(this, "bad block", shape.Data);
            Assert.Equal(1, raised);
            log.SelectedLogItem = log.LogItems[0];
            Assert.Same(shape, editor.Selected.Single());
            module.FileClose();
        }

        /// <summary>
        /// Document toolbar: the delete of a middle page undone puts the page back in its place in
        /// the page list too.
        /// </summary>
        [AvaloniaFact]
        public void Pages_UndoneDeleteOfAMiddlePage_KeepsTheListInDrawingOrder()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("pageorder");
            // The document toolbar's view model is reached through the project's DocView.
            var doc = ((ZalbeVik.Module.Views.DocView)module.Content).ViewModel;
            // Two added pages make three, so Pages[1] is a middle page.
            doc.AddPageCommand.Execute().Subscribe();
            doc.AddPageCommand.Execute().Subscribe();
            doc.SelectedPage = doc.Pages[1];
            doc.DeletePageCommand.Execute().Subscribe();
            module.EditUndo();
            // After the undo, the toolbar's pages must be in the drawing's page order.
            Assert.Equal(module.Editor.drawing.Pages, doc.Pages.Select(p => p.Page));
            module.FileClose();
        }

        /// <summary>
        /// A stencil made from a Task block: a blank title is refused, a new one renames it, and
        /// dropping it on the page pastes a second Task block with its own number.
        /// </summary>
        [AvaloniaFact]
        public async Task Library_RenameStencil_AndPlaceIt()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("stencilplace");
            var lib = new LibraryViewModel(module, () => Task.FromResult("Blocks"), s => new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96)), host, module.LogService, null);
            await await lib.NewBookCommand.Execute();
            var editor = module.Editor;
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            // The new Task block stays selected, so the stencil is made from it.
            editor.CreateUnit(editor.GetTagTypes().First(t => t.Num == 111));
            lib.SelectedBook.AddStencil("Task");
            var stencil = lib.SelectedBook.Current = lib.SelectedBook.Stencils.Single();

            // A blank title is refused and the stencil keeps "Task"; "Task block " is trimmed on
            // rename.
            stencil.SetTitleEditMode(true);
            stencil.NewTitle = "  ";
            lib.SelectedBook.RenameStencil();
            Assert.Equal("Task", lib.SelectedBook.Stencils.Single().Title);
            stencil.NewTitle = "Task block ";
            lib.SelectedBook.RenameStencil();
            Assert.Equal("Task block", lib.SelectedBook.Stencils.Single().Title);

            // Dropping the stencil at (300, 200) pastes a second Task block there and selects it.
            editor.AddStencil(lib.SelectedBook.Stencils.Single().Stencil, new global::Drawio._Point(300, 200));
            var tasks = editor.Document.Chain.Tags.Where(t => t.UnitType.Num == 111).ToList();
            Assert.Equal(2, tasks.Count);
            var placed = editor.Selected.Single();
            Assert.Equal((300.0, 200.0), (placed.X, placed.Y));
            // The two Task blocks hold two different values in property 1, so the pasted block got
            // its own number.
            Assert.Equal(2, editor.Document.Chain.Constants.Where(c => c.TemplProperty.Num == 1 && c.Tag.UnitType.Num == 111).Select(c => c.Value.StringValue).Distinct().Count());
            // One undo removes the whole paste, leaving the single original block.
            module.EditUndo();
            Assert.Single(editor.Document.Chain.Tags);
            module.FileClose();
        }
    }
}
