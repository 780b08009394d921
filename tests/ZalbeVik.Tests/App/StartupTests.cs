/*
 * Runs the application's real start-up on Avalonia's headless platform and checks the result: the
 * main window and its view model, the settings file written on close and read back on the next
 * start, the log panel's response to errors from project tabs, and where edit keys go. Start
 * builds a desktop lifetime, runs App's two initialization steps and restores the thread's UI
 * culture afterwards. CreateProject fills the New page and runs its Create command. Every test
 * deletes or overwrites Settings.ConfigFile first and deletes it in its finally block, so no test
 * reads settings left by another.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.ViewModels;
using ZalbeVik.Views;

namespace ZalbeVik.Tests.App
{
    /// <summary>
    /// Start-up as Program builds it (App.Initialize, then OnFrameworkInitializationCompleted with a
    /// desktop lifetime), on the headless platform, with the shipped manifest and IxmeDex.cfg in the
    /// test output folder.
    /// </summary>
    public class StartupTests
    {
        /// <summary>
        /// Assert.IsType fails the test when the lifetime holds no MainWindow or the window's
        /// DataContext is not a MainWindowViewModel.
        /// </summary>
        static (MainWindow window, MainWindowViewModel model) Start()
        {
            var lifetime = new ClassicDesktopStyleApplicationLifetime
            {
                Args = Array.Empty<string>(),
                // Closing the window must not stop the test run's dispatcher.
                ShutdownMode = ShutdownMode.OnExplicitShutdown
            };
            var app = new ZalbeVik.App { ApplicationLifetime = lifetime };
            // Read before Initialize, so the finally block can restore it even when initialization
            // throws.
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                app.Initialize();
                app.OnFrameworkInitializationCompleted();
            }
            finally
            {
                // App switches the UI thread to ru-RU; the other tests share that thread.
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
            return (window, Assert.IsType<MainWindowViewModel>(window.DataContext));
        }

        /// <summary>A project of the first device's newest version, made with the New page's Create.</summary>
        static async Task CreateProject(MainWindow window, string folder, string name)
        {
            // The cast throws if the New page's DataContext is of another type, which ends the
            // calling test.
            var home = (HomeNewViewModel)window.HomeView.HomeNewView.DataContext;
            home.ProjectPath = folder;
            home.ProjectName = name;
            home.SelectedDevice = home.Devices.First();
            home.SelectedDeviceVesrion = home.DeviceVersions.Last();
            // Awaited, so the caller can use the new project's tab as soon as this returns.
            await home.CreateCommand.Execute();
        }

        [AvaloniaFact]
        public void Start_ShowsHomeViewWithModuleLoaded()
        {
            File.Delete(Settings.ConfigFile);
            var (window, model) = Start();
            try
            {
                Assert.True(window.IsVisible);
                Assert.True(model.IsPortalView);
                Assert.IsType<HomeViewModel>(window.HomeView.DataContext);
                // These counts follow from what start-up loads from the shipped manifest; a change
                // there changes them.
                Assert.Equal(6, model.Views.Count);
                Assert.Equal(4, model.LeftPanels.Count);
                Assert.Single(model.RightPanels);
                Assert.Single(model.BottomPanels);
                // The displayed version must match the version of the assembly that holds App.
                Assert.Equal(model.ApplicationVersion, typeof(ZalbeVik.App).Assembly.GetName().Version.ToString());
            }
            finally
            {
                window.Close();
                File.Delete(Settings.ConfigFile);
            }
        }

        [AvaloniaFact]
        public void DamagedSettingsFile_StartsWithDefaultsAndIsWrittenAnewOnClose()
        {
            // Content that cannot be parsed as settings, so start-up has to fall back to defaults.
            File.WriteAllText(Settings.ConfigFile, "not a settings file");
            try
            {
                var (window, model) = Start();
                window.Close();
                // The window is closed before these checks because the settings file is written on
                // close; 250, 200 and 100 are the default panel sizes.
                Assert.Equal((250, 200, 100), (model.LeftPanelWidth, model.RightPanelWidth, model.BottomPanelHeight));
                Assert.Equal(250, (int)JObject.Parse(File.ReadAllText(Settings.ConfigFile))["LeftPanelWidth"]);
            }
            finally
            {
                File.Delete(Settings.ConfigFile);
            }
        }

        [AvaloniaFact]
        public void SettingsWrittenOnClose_AreReadBackOnNextStart()
        {
            File.Delete(Settings.ConfigFile);
            try
            {
                var (window, model) = Start();
                window.Position = new PixelPoint(120, 70);
                window.Width = 900;
                window.Height = 640;
                model.LeftPanelWidth = 310;
                model.RightPanelWidth = 220;
                model.BottomPanelHeight = 150;
                // Runs pending dispatcher jobs, so the values set above are in place when Close
                // writes the settings.
                Dispatcher.UIThread.RunJobs();
                window.Close();
                Assert.True(File.Exists(Settings.ConfigFile));

                (window, model) = Start();
                // The second Start has to restore these values from the file written by the first
                // Close.
                var position = window.Position;
                window.Close();
                Assert.Equal(new PixelPoint(120, 70), position);
                Assert.Equal(new Size(900, 640), new Size(window.Width, window.Height));
                Assert.Equal((310, 220, 150), (model.LeftPanelWidth, model.RightPanelWidth, model.BottomPanelHeight));
            }
            finally
            {
                File.Delete(Settings.ConfigFile);
            }
        }

        /// <summary>
        /// An error logged in a project whose tab is behind leaves the log panel as it is; logged in
        /// the current tab, it raises the panel.
        /// </summary>
        [AvaloniaFact]
        public async Task ErrorLoggedBehind_RaisesTheLogPanelOnlyFromTheCurrentTab()
        {
            File.Delete(Settings.ConfigFile);
            var (window, model) = Start();
            try
            {
                string folder = Directory.CreateTempSubdirectory("zv-tabs-").FullName;
                await CreateProject(window, folder, "first");
                await CreateProject(window, folder, "second");
                // The second Create makes "second" the current tab, so the first tab is behind it.
                var first = model.Modules[0];
                // A small height marks the panel; if an error raised it, the height would become
                // 200.
                model.BottomPanelHeight = 50;
                ((ZalbeVik.Module.Module)first.Module).LogService.Error(this, "behind");
                Assert.Equal(50, model.BottomPanelHeight);
                // Bringing the first tab to the front makes its next error count as logged in the
                // current tab.
                model.Current = first;
                ((ZalbeVik.Module.Module)first.Module).LogService.Error(this, "in front");
                Assert.Equal(200, model.BottomPanelHeight);
            }
            finally
            {
                // Each tab's project is saved before Close.
                foreach (var tab in model.Modules)
                    (tab.Module as ZalbeVik.Module.Module)?.FileSave();
                window.Close();
                File.Delete(Settings.ConfigFile);
            }
        }

        /// <summary>
        /// Delete and Ctrl+A typed in the New page's project name box, with a project open behind
        /// it, edit the text and leave the drawing as it was; with the page focused they delete and
        /// select all.
        /// </summary>
        [AvaloniaFact]
        public async Task EditKeys_EditAFocusedTextBox_AndTheDrawingOtherwise()
        {
            File.Delete(Settings.ConfigFile);
            var (window, model) = Start();
            try
            {
                await CreateProject(window, Directory.CreateTempSubdirectory("zv-keys-").FullName, "keys");
                var module = (ZalbeVik.Module.Module)model.Current.Module;
                var page = module.Editor.ActivePage;
                // Two rectangles; the assertion below expects both shapes and one selection to
                // survive the keys typed into the text box.
                module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
                module.Editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);

                // Shows the New page in front of the open project.
                model.FileNew.Execute().Subscribe();
                window.UpdateLayout();
                // The first visible TextBox of the New page is taken as the project name box.
                var name = window.HomeView.HomeNewView.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible);
                name.Text = "abc";
                name.Focus();
                window.KeyPress(Key.A, RawInputModifiers.Control);
                // Ctrl+A selects the box's whole text, 3 characters here.
                Assert.Equal("abc", name.SelectedText);
                window.KeyPress(Key.Delete, RawInputModifiers.None);
                Assert.Equal("", name.Text);
                // The drawing is unchanged: still 2 shapes and 1 of them selected.
                Assert.Equal((2, 1), (page.Shapes.Count, module.Editor.Selected.Count()));

                // Back returns to the drawing, and focusing the ScrollViewer takes the focus away
                // from any text box.
                model.BackCommand.Execute().Subscribe();
                window.UpdateLayout();
                window.GetVisualDescendants().OfType<ScrollViewer>().First(v => v.Name == "ScrollViewer").Focus();
                // The window's commands see the open project at the next scan of their conditions.
                foreach (var binding in window.KeyBindings.Where(b => b.Gesture.Key == Key.Delete || b.Gesture.Key == Key.A))
                    Assert.True(await ZalbeVik.Tests.Module.ModuleHost.CanExecuteBecomes(((ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit>)binding.Command).CanExecute, true));
                // Delete removes the one selected rectangle, then Ctrl+A selects all shapes that
                // remain.
                window.KeyPress(Key.Delete, RawInputModifiers.None);
                window.KeyPress(Key.A, RawInputModifiers.Control);
                // Single throws unless exactly one shape and one selection remain, and both must
                // be the same object.
                Assert.Same(page.Shapes.Single(), module.Editor.Selected.Single());
            }
            finally
            {
                // Saved, so that closing the window asks nothing.
                (model.Current?.Module as ZalbeVik.Module.Module)?.FileSave();
                window.Close();
                File.Delete(Settings.ConfigFile);
            }
        }
    }
}
