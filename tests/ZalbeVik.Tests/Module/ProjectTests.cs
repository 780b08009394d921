using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using IxmeDex.Core;
using IxmeDex.DOM;
using IxmeDex.Files;
using Xunit;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Module.Views;
using ZalbeVik.Tests.DOM;
using ModuleClass = ZalbeVik.Module.Module;

namespace ZalbeVik.Tests.Module
{
    public class ProjectTests
    {
        /// <summary>
        /// New page: create a project from the shipped manifest, see it in the folder's list, then
        /// open it back with the Open page's Browse.
        /// </summary>
        [AvaloniaFact]
        public async Task NewProject_IsCreatedSavedListedAndOpensBack()
        {
            var host = ModuleHost.Get();
            var vm = (HomeNewViewModel)host.Home.HomeNewView.DataContext;
            vm.ProjectName = "created";
            vm.SelectedDevice = vm.Devices.First();
            vm.SelectedDeviceVesrion = vm.DeviceVersions.Last();
            vm.Author = "Author A";
            vm.Comment = "first";

            Assert.True(await ModuleHost.CanExecuteBecomes(vm.CreateCommand.CanExecute, true));
            await vm.CreateCommand.Execute();

            Assert.Empty(host.Messages);
            var module = Assert.IsType<ModuleClass>(host.Loaded.Last());
            string file = Path.Combine(host.Folder, "created.dlgx");
            Assert.True(File.Exists(file));
            vm.ProjectPath = host.Folder;
            Assert.Contains("created.dlgx", vm.Files);
            Assert.True(await ModuleHost.CanExecuteBecomes(vm.CreateCommand.CanExecute, false));
            Assert.True(module.FileClose());

            var open = (HomeOpenViewModel)host.Home.HomeOpenView.DataContext;
            host.Files.Enqueue(file);
            await open.BrowseCommand.Execute();
            var opened = Assert.IsType<ModuleClass>(host.Loaded.Last());
            Assert.NotSame(module, opened);
            Assert.Equal("Author A", opened.Document.Author);
            Assert.Single(opened.Document.Pages);
            Assert.Equal(vm.CurrentWidth, opened.Document.Pages[0].Width);
            Assert.True(opened.FileClose());
        }

        /// <summary>
        /// Info page: author and comment applied as one undoable step; applying unchanged values
        /// adds no step.
        /// </summary>
        [AvaloniaFact]
        public async Task InfoPage_AppliesAuthorAndCommentAsOneUndoStep()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("info");
            module.FileOpenInfo();
            var info = (HomeInfoViewModel)host.Home.HomeInfoView.DataContext;
            Assert.Equal("tester", info.Author);

            await info.ApplyCommand.Execute();
            Assert.False(module.Editor.CommandStack.CanUndo());

            info.Author = "Other";
            info.Comment = "note";
            await info.ApplyCommand.Execute();
            Assert.Equal(("Other", "note"), (module.Document.Author, module.Document.Comment));

            module.EditUndo();
            Assert.Equal("tester", module.Document.Author);
            module.FileClose();
        }

        /// <summary>
        /// Start-up with the manifest file gone: a *.cfg dialog asks for one (Cancel stops the
        /// start-up, a chosen file is kept); no manifest path at all stops it with an error.
        /// </summary>
        [AvaloniaFact]
        public void Initialize_MissingManifest_AsksForOne()
        {
            var host = ModuleHost.Get();
            var settings = ZalbeVik.Module.Module.Settings;
            try
            {
                settings.ManifestFile = Path.Combine(host.Folder, "gone.cfg");
                Assert.False(ZalbeVik.Module.Module.Initialize(host, host.Home));
                host.Files.Enqueue(ModuleHost.ManifestFile);
                Assert.True(ZalbeVik.Module.Module.Initialize(host, host.Home));
                Assert.Equal(ModuleHost.ManifestFile, settings.ManifestFile);

                settings.ManifestFile = "";
                Assert.ThrowsAny<Exception>(() => ZalbeVik.Module.Module.Initialize(host, host.Home));
            }
            finally
            {
                settings.ManifestFile = ModuleHost.ManifestFile;
            }
        }

        private static Document Read(string file)
        {
            using (var storage = JsonStorage.CreateExisting(file, null, TypeStoragePresentation.GetStoragePresentation(file)))
                return storage.Open();
        }

        /// <summary>
        /// New page: Create stays disabled while one condition fails (name, folder, free file name,
        /// page size 100-5000, device, version).
        /// </summary>
        [AvaloniaTheory]
        [InlineData("name")]
        [InlineData("folder")]
        [InlineData("file")]
        [InlineData("width")]
        [InlineData("height")]
        [InlineData("device")]
        [InlineData("version")]
        public async Task NewPage_CreateDisabledByEachCondition(string broken)
        {
            var host = ModuleHost.Get();
            var vm = new HomeNewViewModel(host) { ProjectPath = host.Folder, ProjectName = "never-created" };
            vm.SelectedDevice = vm.Devices.First();
            vm.SelectedDeviceVesrion = vm.DeviceVersions.Last();
            Assert.True(await ModuleHost.CanExecuteBecomes(vm.CreateCommand.CanExecute, true));

            switch (broken)
            {
                case "name": vm.ProjectName = ""; break;
                case "folder": vm.ProjectPath = Path.Combine(host.Folder, "no-such-folder"); break;
                case "file": File.WriteAllText(Path.Combine(host.Folder, "taken.dlgx"), ""); vm.ProjectName = "taken"; break;
                case "width": vm.CurrentWidth = 99; break;
                case "height": vm.CurrentHeight = 5001; break;
                case "device": vm.SelectedDevice = null; break;
                case "version": vm.SelectedDeviceVesrion = null; break;
            }

            Assert.True(await ModuleHost.CanExecuteBecomes(vm.CreateCommand.CanExecute, false));
            vm.ProjectPath = host.Folder;
        }

        /// <summary>
        /// New page: a template changed after the manifest was made fails its hash: an error box,
        /// no file, no tab.
        /// </summary>
        [AvaloniaFact]
        public async Task NewPage_BadTemplateHash_ShowsAnErrorAndCreatesNothing()
        {
            var host = ModuleHost.Get();
            string folder = Path.Combine(host.Folder, "manifest");
            string source = ManifestDataTests.ShippedManifestFolder();
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            string template = Path.Combine(folder, "ZV-100", "1.0", "Template.json");
            File.WriteAllText(template, File.ReadAllText(template).Replace("\"Label\": \"TON\"", "\"Label\": \"TOF\""));

            var settings = ZalbeVik.Module.Module.Settings;
            HomeNewViewModel vm;
            settings.ManifestFile = Path.Combine(folder, "Devices.cfg");
            try
            {
                vm = new HomeNewViewModel(host) { ProjectPath = host.Folder, ProjectName = "badhash" };
            }
            finally
            {
                settings.ManifestFile = ModuleHost.ManifestFile;
            }
            vm.SelectedDevice = "ZV-100";
            vm.SelectedDeviceVesrion = "1.0";
            int loaded = host.Loaded.Count;

            await vm.CreateCommand.Execute();

            Assert.Single(host.Messages);
            Assert.Equal(loaded, host.Loaded.Count);
            Assert.False(File.Exists(Path.Combine(host.Folder, "badhash.dlgx")));
        }

        /// <summary>
        /// Open page: a missing recent file is dropped; a project opens by double click, after
        /// which Open is disabled for it and a second double click opens nothing; the row's remove
        /// button takes it out of the list.
        /// </summary>
        [AvaloniaFact]
        public async Task RecentProjects_ListedOpenedOnceAndRemoved()
        {
            var host = ModuleHost.Get();
            var created = host.NewModule("recent");
            string file = created.FullFilePath;
            Assert.True(created.FileClose());
            string missing = Path.Combine(host.Folder, "missing.dlgx");
            var recent = ZalbeVik.Module.Module.Settings.OpenLastFiles;
            recent.Add(missing);
            recent.Add(file);

            var open = (HomeOpenViewModel)host.Home.HomeOpenView.DataContext;
            open.Visible = true;
            Assert.DoesNotContain(missing, recent);
            var row = Assert.Single(open.Files, f => f.Source == file);
            Assert.Equal(("tester", "recent.dlgx"), (row.ProjectAuthor, row.ProjectName));

            open.SelectedFile = row;
            Assert.True(await ModuleHost.CanExecuteBecomes(open.OpenCommand.CanExecute, true));
            open.OpenFileCommand();
            var opened = Assert.IsType<ModuleClass>(host.Loaded.Last());
            Assert.Equal(file, opened.FullFilePath);
            int loaded = host.Loaded.Count;
            Assert.True(await ModuleHost.CanExecuteBecomes(open.OpenCommand.CanExecute, false));
            open.OpenFileCommand();
            Assert.Equal(loaded, host.Loaded.Count);
            Assert.Empty(host.Messages);
            Assert.True(opened.FileClose());

            await open.DeleteLinkCommand.Execute();
            Assert.DoesNotContain(row, open.Files);
            Assert.DoesNotContain(file, recent);
        }

        /// <summary>
        /// Open page: rows selected together and then dropped from the grid, as when the page is
        /// shown again and the list re-read, are not opened by Open or a double click.
        /// </summary>
        [AvaloniaFact]
        public void RecentProjects_SelectionGoneWithTheRows_OpensNothing()
        {
            var host = ModuleHost.Get();
            foreach (string name in new[] { "recentA", "recentB" })
            {
                var created = host.NewModule(name);
                ZalbeVik.Module.Module.Settings.OpenLastFiles.Add(created.FullFilePath);
                Assert.True(created.FileClose());
            }
            var open = (HomeOpenViewModel)host.Home.HomeOpenView.DataContext;
            open.Visible = true;
            var window = new Avalonia.Controls.Window { Content = host.Home };
            window.Show();
            Avalonia.VisualTree.VisualExtensions.FindDescendantOfType<Avalonia.Controls.DataGrid>(host.Home.HomeOpenView).SelectAll();
            open.Visible = true;
            int loaded = host.Loaded.Count;
            open.OpenFileCommand();
            window.Content = null;
            window.Close();
            Assert.Equal(loaded, host.Loaded.Count);
        }

        /// <summary>
        /// Browse: a macro-template file (by its extension, or renamed to a project file) opens
        /// nothing and does not join the recent files.
        /// </summary>
        [AvaloniaTheory]
        [InlineData(".dlgm")]
        [InlineData(".dlgx")]
        public async Task Browse_MacroTemplateFile_OpensNothing(string extension)
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("macrofile" + extension.Substring(1));
            string macro = Path.Combine(host.Folder, "template" + extension.Substring(1) + TypeStoragePresentation.DIADEM_MACRO_EXTENSION);
            using (var storage = JsonStorage.CreateNew(macro, null, TypeStoragePresentation.GetStoragePresentation(macro)))
                storage.Save(module.Document);
            module.FileClose();
            string file = Path.ChangeExtension(macro, extension);
            if (file != macro)
                File.Move(macro, file);
            int loaded = host.Loaded.Count;

            host.Files.Enqueue(file);
            await ((HomeOpenViewModel)host.Home.HomeOpenView.DataContext).BrowseCommand.Execute();

            Assert.Equal(loaded, host.Loaded.Count);
            Assert.Empty(host.Messages);
            Assert.DoesNotContain(file, ZalbeVik.Module.Module.Settings.OpenLastFiles);
        }

        /// <summary>
        /// Options page: the manifest chosen in the dialog is kept in the settings, which are saved.
        /// </summary>
        [AvaloniaFact]
        public async Task Options_ManifestChosenIsKept()
        {
            var host = ModuleHost.Get();
            var options = (HomeOptionsViewModel)host.Home.HomeOptionsView.DataContext;
            int saved = host.SettingsSaved;
            string chosen = Path.Combine(host.Folder, "Other.cfg");
            host.Files.Enqueue(chosen);
            try
            {
                await options.SetManifestCommand.Execute();
                Assert.Equal(chosen, ZalbeVik.Module.Module.Settings.ManifestFile);
                Assert.Equal(saved + 1, host.SettingsSaved);
                await options.SetManifestCommand.Execute();
                Assert.Equal(chosen, options.ManifestFile);
            }
            finally
            {
                options.ManifestFile = ModuleHost.ManifestFile;
            }
        }

        /// <summary>
        /// File > Close of a modified project: Yes saves and closes, No closes without saving,
        /// Cancel keeps it open.
        /// </summary>
        [AvaloniaTheory]
        [InlineData(ShowMessageResult.Yes, true, 1)]
        [InlineData(ShowMessageResult.No, true, 0)]
        [InlineData(ShowMessageResult.Cancel, false, 0)]
        public void Close_ModifiedProject_AsksToSave(ShowMessageResult answer, bool closed, int savedShapes)
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("close" + answer);
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            host.Answer = answer;
            try
            {
                Assert.Equal(closed, module.FileClose());
            }
            finally
            {
                host.Answer = ShowMessageResult.Yes;
            }
            Assert.Single(host.Messages);
            Assert.Equal(savedShapes, Read(module.FullFilePath).Pages[0].Shapes.Count);
            if (!closed)
            {
                module.EditUndo();
                Assert.True(module.FileClose());
            }
        }

        /// <summary>
        /// A project whose file was removed from the disk is not saved: Save reports it, the
        /// change stays unsaved, and Close answered Yes keeps the project open.
        /// </summary>
        [AvaloniaFact]
        public void Save_FileRemoved_KeepsTheChangeAndTheProjectOpen()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("removed");
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            File.Delete(module.FullFilePath);

            Assert.False(module.FileSave());
            Assert.True(module.FileSaveCanExecute());
            Assert.False(module.FileClose());
            host.Answer = ShowMessageResult.No;
            try
            {
                Assert.True(module.FileClose());
            }
            finally
            {
                host.Answer = ShowMessageResult.Yes;
            }
        }

        /// <summary>
        /// Closing a project closes its template tabs too: a template changed since the last save
        /// asks, and Yes writes it into the project file.
        /// </summary>
        [AvaloniaFact]
        public async Task Close_SavesAChangedTemplateTab()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("closetemplate");
            await host.PanelModel<MacroTypeViewModel>().CreateMacroTemplateCommand.Execute();
            Assert.True(module.FileSave());
            var template = Assert.Single(module.ChildModules);
            template.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);

            Assert.True(module.FileClose());

            Assert.Single(host.Messages);
            Assert.Empty(module.ChildModules);
            Assert.Single(Read(module.FullFilePath).MacroTemplDocuments.Single().Pages[0].Shapes);
        }

        /// <summary>
        /// A lock set right after a save leaves the template tab modified; a locked template tab
        /// whose lock removal is answered No keeps its password, and the toggle shows it locked
        /// again.
        /// </summary>
        [AvaloniaFact]
        public async Task TemplateLock_RemovalRefused_ToggleReadsTheLockBack()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("lock");
            await host.PanelModel<MacroTypeViewModel>().CreateMacroTemplateCommand.Execute();
            var template = Assert.Single(module.ChildModules);
            template.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            Assert.True(template.FileSave());
            template.Editor.SetDocumentLockPassword("hash");
            Assert.True(template.FileSaveCanExecute());
            var doc = ((DocView)template.Content).ViewModel;

            host.Answer = ShowMessageResult.No;
            Assert.Equal(true, ModuleHost.ShownAfterEntry(doc, "LockMacroTemplateChecked", false));
            host.Answer = ShowMessageResult.Yes;
            Assert.True(doc.LockMacroTemplateChecked);
            module.FileClose();
        }

        /// <summary>
        /// Save writes the project with a new version; Save As writes a copy where the dialog
        /// says, while the tab keeps the original file and its identity; a template tab's Save As
        /// copies its project; a copy that cannot be made is reported.
        /// </summary>
        [AvaloniaFact]
        public async Task SaveAndSaveAs()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("save");
            var document = module.Document;
            uint version = document.VersionId;
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            Assert.True(module.FileSaveCanExecute());

            Assert.True(module.FileSave());
            Assert.False(module.FileSaveCanExecute());
            Assert.Equal(version + 1, document.VersionId);
            var saved = Read(module.FullFilePath);
            Assert.Equal((document.UniqueId, version + 1, 1), (saved.UniqueId, saved.VersionId, saved.Pages[0].Shapes.Count));

            string copy = Path.Combine(host.Folder, "sub", "save-copy.dlgx");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            host.Files.Enqueue(copy);
            Assert.True(module.FileSaveAs());
            Assert.Equal(Path.Combine(host.Folder, "save.dlgx"), module.FullFilePath);
            Assert.Equal((version + 1, "save"), (document.VersionId, module.Title));
            var written = Read(copy);
            Assert.NotEqual(document.UniqueId, written.UniqueId);
            Assert.Single(written.Pages[0].Shapes);
            Assert.Equal(Path.GetDirectoryName(copy), ZalbeVik.Module.Module.Settings.SaveAsPath);

            // A copy whose file can't be made is reported, not thrown.
            host.Files.Enqueue(Path.Combine(host.Folder, "missing", "save-copy.dlgx"));
            Assert.False(module.FileSaveAs());
            Assert.Single(host.Messages);

            // From a template tab, Save As writes a copy of its project too.
            await host.PanelModel<MacroTypeViewModel>().CreateMacroTemplateCommand.Execute();
            string fromTemplate = Path.Combine(host.Folder, "save-template.dlgx");
            host.Files.Enqueue(fromTemplate);
            Assert.True(Assert.Single(module.ChildModules).FileSaveAs());
            written = Read(fromTemplate);
            Assert.Single(written.Pages[0].Shapes);
            Assert.Single(written.MacroTemplDocuments);
            module.FileClose();
        }
    }
}
