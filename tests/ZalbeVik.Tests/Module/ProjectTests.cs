using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalbeVik.Module.ViewModels;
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
    }
}
