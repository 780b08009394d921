using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Threading;
using IxmeDex.Core;
using ZalbeVik.Module;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Views;
using ZalbeVik.Tests.DOM;

// The module is one static instance that every test class shares through ModuleHost, and the
// async tests yield the one UI thread at their awaits: classes run in parallel would step into
// each other's dialog answers and messages.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalbeVik.Tests.Module
{
    /// <summary>
    /// The module as the program starts it (Module.Initialize with a shell and the home view), once
    /// per test run, on the headless UI thread; dialogs answer from queues.
    /// </summary>
    internal sealed class ModuleHost : IShell, IDialogService
    {
        private static ModuleHost host;

        /// <summary>
        /// The host, joined to the module again when another test has initialised the module with
        /// a shell of its own.
        /// </summary>
        public static ModuleHost Get()
        {
            if (host == null)
            {
                host = new ModuleHost();
                host.Home = new HomeView();
            }
            if (ZalbeVik.Module.Module.Shell != host)
            {
                ZalbeVik.Module.Module.TrySetSettings(host.settings);
                if (!ZalbeVik.Module.Module.Initialize(host, host.Home))
                    throw new InvalidOperationException("Module.Initialize");
            }
            host.Messages.Clear();
            return host;
        }

        private readonly ModuleSettings settings;

        private ModuleHost()
        {
            settings = new ModuleSettings("test") { ManifestFile = ManifestFile, NewPath = Folder };
        }

        public static string ManifestFile { get; } = Path.Combine(ManifestDataTests.ShippedManifestFolder(), "Devices.cfg");

        public string Folder { get; } = Directory.CreateTempSubdirectory("zv-module-").FullName;

        public HomeView Home { get; private set; }

        public List<IModule> Loaded { get; } = new List<IModule>();

        public List<string> Messages { get; } = new List<string>();

        /// <summary>Answers of the file dialogs, in turn (none left: cancelled).</summary>
        public Queue<string> Files { get; } = new Queue<string>();

        public ShowMessageResult Answer { get; set; } = ShowMessageResult.Yes;

        public IDialogService DialogService => this;

        /// <summary>The panels Module.Initialize hands to the shell.</summary>
        public List<IView> Views { get; } = new List<IView>();

        public object AddView(IView view, RegionSide side)
        {
            Views.Add(view);
            return view;
        }

        /// <summary>The data context the active module gave one of its panels.</summary>
        public T PanelModel<T>() => (T)((Avalonia.Controls.Control)Views.First(v => ((Avalonia.Controls.Control)v).DataContext is T)).DataContext;

        /// <summary>A new project of the shipped manifest's first device, made as the New page makes it.</summary>
        public ZalbeVik.Module.Module NewModule(string name)
        {
            var manifest = new ManifestAction(ManifestFile);
            string device = manifest.QueryDevices().First();
            var data = manifest.CreateProject(device, ManifestAction.ParseVersion(manifest.QueryDeviceVersions(device).Last())).Data;
            manifest.LocalizationProject(data);
            var module = (ZalbeVik.Module.Module)ZalbeVik.Module.Module.FileNew(new FileNewOptions
            {
                Data = data, GridStep = 10, PageWidth = 800, PageHeight = 600, Author = "tester",
                Filename = Path.Combine(Folder, name + ".dlgx")
            });
            Loaded.Add(module);
            return module;
        }

        public void LoadModule(IModule module) => Loaded.Add(module);

        public void ActiveModule(IModule module) { }

        public void UpdateTitleModule(IModule module) { }

        /// <summary>How many times the module asked the shell to save the settings.</summary>
        public int SettingsSaved { get; private set; }

        public void SaveSettings() => SettingsSaved++;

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

        /// <summary>The Task block, then a block of the type with this label beside it (selected).</summary>
        public static void CreateTaskAnd(Editor editor, string label)
        {
            var types = editor.GetTagTypes();
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == label));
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

        /// <summary>
        /// What the control the views bind to the model's property (a toggle button for a flag, a
        /// text box for text) shows once an entry made on it is written and the dispatcher has run.
        /// </summary>
        public static object ShownAfterEntry(object model, string property, object entry)
        {
            Control control = entry is bool ? new ToggleButton() : new TextBox();
            AvaloniaProperty shown = entry is bool ? ToggleButton.IsCheckedProperty : TextBox.TextProperty;
            control.DataContext = model;
            control.Bind(shown, new Binding(property, BindingMode.TwoWay));
            control.SetCurrentValue(shown, entry);
            Dispatcher.UIThread.RunJobs();
            return control.GetValue(shown);
        }

        private string Next() => Files.Count > 0 ? Files.Dequeue() : null;
    }
}
