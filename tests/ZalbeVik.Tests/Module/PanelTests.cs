using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Xunit;
using ZalbeVik.Module;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Tests.Module
{
    /// <summary> The library, macro type, history and log panels of an open project </summary>
    public class PanelTests
    {
        [AvaloniaFact]
        public async Task Library_BookAndStencil_NewRenameDeleteAndUndo()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("library");
            string answer = null;
            var lib = new LibraryViewModel(module, () => Task.FromResult(answer), s => new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96)),
                host, module.LogService, null);
            int before = lib.Books.Count;

            answer = lib.GetNewBookName();
            await await lib.NewBookCommand.Execute();
            Assert.Equal(before + 1, lib.Books.Count);
            Assert.Equal(answer, lib.SelectedBook.Title);
            Assert.False(lib.ValidateBookName(answer));

            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            lib.SelectedBook.AddStencil("Stencil 1");
            var stencil = Assert.Single(lib.SelectedBook.Stencils);
            Assert.Equal("Stencil 1", stencil.Title);
            lib.SelectedBook.Current = stencil;
            await lib.DeleteStencilCommand.Execute();
            Assert.Empty(lib.SelectedBook.Stencils);
            module.EditUndo();
            Assert.Single(lib.SelectedBook.Book.stencils);
            Assert.Single(lib.SelectedBook.Stencils);

            lib.SetBookNameEditMode(true);
            lib.NewBookName = "  Renamed ";
            lib.RenameBook();
            Assert.Equal("Renamed", lib.SelectedBook.Title);
            Assert.Contains(module.Document.Library.books, b => b.Title == "Renamed");

            await lib.DelBookCommand.Execute();
            Assert.Equal(before, lib.Books.Count);
            Assert.DoesNotContain(module.Document.Library.books, b => b.Title == "Renamed");

            module.EditUndo();
            Assert.Contains(module.Document.Library.books, b => b.Title == "Renamed");
            Assert.Equal("Renamed", lib.SelectedBook.Title);
            module.FileClose();
        }

        /// <summary>
        /// Import from another project's file: outside a desktop lifetime no dialog is shown and the
        /// whole library (the virtual first entry) comes over.
        /// </summary>
        [AvaloniaFact]
        public async Task Library_ImportsTheBooksOfAnotherProject()
        {
            var host = ModuleHost.Get();
            var source = host.NewModule("libsource");
            var sourceLib = new LibraryViewModel(source, () => Task.FromResult("Shared book"), s => null, host, source.LogService, null);
            await await sourceLib.NewBookCommand.Execute();
            Assert.True(source.FileSave());
            source.FileClose();

            var module = host.NewModule("libimport");
            var lib = new LibraryViewModel(module, () => Task.FromResult<string>(null), s => null, host, module.LogService, null);
            host.Files.Enqueue(source.FullFilePath);
            await await lib.ImportBookCommand.Execute();

            Assert.Contains(lib.Books, b => b.Title == "Shared book");
            Assert.Contains(module.Document.Library.books, b => b.Title == "Shared book");
            Assert.Empty(host.Messages);
            module.FileClose();
        }

        [AvaloniaFact]
        public async Task MacroType_CreateAndRename_DuplicateLabelRefused()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("macro");
            var macros = host.PanelModel<MacroTypeViewModel>();

            await macros.CreateMacroTemplateCommand.Execute();
            var item = Assert.Single(macros.MacroTypes);
            Assert.Single(module.Document.MacroTemplDocuments);
            Assert.EndsWith("\\" + item.MacroTypeLabel, Assert.Single(module.ChildModules).Title);

            item.MacroTypeLabel = "MyMacro";
            item.MacroTypeName = "My macro";
            Assert.Equal("MyMacro", item.MacroType.Label);
            Assert.Equal("My macro", item.MacroType.Name);
            Assert.EndsWith("\\MyMacro", module.ChildModules[0].Title);

            item.MacroTypeLabel = "AND";
            Assert.Equal("MyMacro", item.MacroType.Label);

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
            for (int i = 0; i < 3; i++)
                module.Editor.DrawRectangle(10 + 100 * i, 10, 50, 30, false, 0, 0);
            var history = host.PanelModel<HistoryViewModel>();
            Assert.Equal(3, history.UndoCommands.Count);

            history.SelectedUndoCount = 2;
            await history.UndoSomeCommand.Execute();
            Assert.Single(history.UndoCommands);
            Assert.Equal(2, history.RedoCommands.Count);
            Assert.Single(module.Editor.ActivePage.Shapes);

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
            Assert.Contains("an error", log.LogItems[0].Text);

            log.ErrorChecked = false;
            await log.ErrorCommand.Execute();
            Assert.Single(log.LogItems);
            Assert.True(log.LogItems[0].IsInfo);

            string csv = Path.Combine(host.Folder, "log.csv");
            host.Files.Enqueue(csv);
            await log.SaveCommand.Execute();
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.Contains(";", l));
            Assert.Contains("an error", lines[0]);

            await log.RestoreAllCommand.Execute();
            Assert.Equal(2, log.LogItems.Count);
            module.FileClose();
        }
    }
}
