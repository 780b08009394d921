using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using IxmeDex.Core;
using ZalbeVik.Module;
using ZalbeVik.Module.Views;
using ZalbeVik.Tests.DOM;

namespace ZalbeVik.Tests.Module
{
    /// <summary>
    /// The module as the program starts it (Module.Initialize with a shell and the home view), once
    /// per test run, on the headless UI thread; dialogs answer from queues.
    /// </summary>
    internal sealed class ModuleHost : IShell, IDialogService
    {
        private static ModuleHost host;

        public static ModuleHost Get()
        {
            if (host == null)
            {
                host = new ModuleHost();
                ZalbeVik.Module.Module.CreateDefaultSettings();
                ZalbeVik.Module.Module.TrySetSettings(new ModuleSettings("test")
                {
                    ManifestFile = Path.Combine(ManifestDataTests.ShippedManifestFolder(), "Devices.cfg"),
                    NewPath = host.Folder
                });
                host.Home = new HomeView();
                if (!ZalbeVik.Module.Module.Initialize(host, host.Home))
                    throw new InvalidOperationException("Module.Initialize");
            }
            host.Messages.Clear();
            return host;
        }

        public string Folder { get; } = Directory.CreateTempSubdirectory("zv-module-").FullName;

        public HomeView Home { get; private set; }

        public List<IModule> Loaded { get; } = new List<IModule>();

        public List<string> Messages { get; } = new List<string>();

        /// <summary>Answers of the file dialogs, in turn (none left: cancelled).</summary>
        public Queue<string> Files { get; } = new Queue<string>();

        public ShowMessageResult Answer { get; set; } = ShowMessageResult.Yes;

        public IDialogService DialogService => this;

        public object AddView(IView view, RegionSide side) => view;

        public void LoadModule(IModule module) => Loaded.Add(module);

        public void ActiveModule(IModule module) { }

        public void UpdateTitleModule(IModule module) { }

        public void SaveSettings() { }

        public bool IsLoadedModule(IModule module) => Loaded.Contains(module);

        public object Owner => null;

        public string GetFile(string defaultFileName, string filter, string caption = "") => Next();

        public string GetFolder(bool showNewFolderButton, string selectedPath, string caption = "") => Next();

        public string SaveFile(string path, string defaultFileName, string filter, FileIsValid validate = null, string caption = "") => Next();

        public ShowMessageResult ShowMessage(string message, ShowBoxButton button, ShowBoxImage icon)
        {
            Messages.Add(message);
            return Answer;
        }

        /// <summary>
        /// The view models' commands follow their conditions by a 500 ms poll: wait until the
        /// command's state is the expected one.
        /// </summary>
        public static async Task<bool> CanExecuteBecomes(IObservable<bool> canExecute, bool expected)
        {
            for (int i = 0; i < 30; i++)
            {
                Dispatcher.UIThread.RunJobs();
                if (await canExecute.FirstAsync() == expected)
                    return true;
                await Task.Delay(100);
            }
            return false;
        }

        private string Next() => Files.Count > 0 ? Files.Dequeue() : null;
    }
}
