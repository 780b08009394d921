/*
 * Starts the desktop UI: it forces Russian UI culture, builds the main window and its dialog
 * service, loads settings for a detected screen, initializes the modules and requires seven
 * library assemblies to report the same version string as this one. Each check sits in the else
 * branch of the one before, so the first failure shows an error box, sets the stop flag and skips
 * everything after it, including showing the window. Only when all checks pass is the view model
 * wired to the window, settings restored, the window shown and a command-line document opened;
 * failures end in a queued shutdown.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml;
using IxmeDex.Core;
using Avalonia.Controls;
using ZalbeVik.ViewModels;
using ZalbeVik.Views;
using ZalbeVik.Culture;
using ZalbeVik.Module;
using Avalonia.Platform;
using MSC = ZalbeVik.Module.Culture;
using Avalonia.Threading;
using Avalonia.ReactiveUI;
using Avalonia.Controls.ApplicationLifetimes;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace ZalbeVik
{
    public class App : Application
    {
        #region Methods (2)

        // Public Methods (2) 

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Set before any window or message is built, so culture-dependent lookups made below
            // see ru-RU rather than the system culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");

            // Set by each failing step below and acted on only after the base call at the end, so
            // this method always finishes normally and leaves the shutdown to the dispatcher.
            bool stop = false;

            {
                // The window is created before any check because the dialog service needs it as
                // owner and its Screens collection is how a display is found; on any failure it is
                // never shown.
                var window = new MainWindow();
                DialogService ds = new DialogService(window, AppStrings.ApplicationTitle);

                // ИНИЦИАЛИЗАЦИЯ ПРИЛОЖЕНИЯ

                // Проверяем что есть дисплей
                var screen = window.Screens.Primary;
                // Primary can be null even when screens exist; the first listed screen is then
                // used, and only a count of zero leaves screen null.
                if (screen == null && window.Screens.ScreenCount > 0)
                {
                    screen = window.Screens.All[0];
                }
                if (screen == null)
                {
                    ds.ShowMessage(AppStrings.DisplayNotFoundError, IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                    stop = true;
                }
                else
                {
                    // Загрузка настроек
                    Settings.Load(screen, Settings.ConfigFile);

                    // Создание модели главного окна
                    var mainWindowModel = new MainWindowViewModel(ds);

                    // Инициализация модулей
                    if (!Module.Module.Initialize(mainWindowModel, window.HomeView))
                    {
                        // No message is shown at this level when module initialization returns
                        // false; the stop flag alone ends the run.
                        stop = true;
                    }
                    else
                    {
                        // ПРОВЕРКА ВЕРСИИ СБОРОК
                        var version = typeof(App).Assembly?.GetName().Version?.ToString();
                        // A missing assembly version is fatal here, since every later check
                        // compares against this string.
                        if (version == null)
                        {
                            ds.ShowMessage(MSC.Strings.MessageErrorApplicationAssemblyVersion, IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                            stop = true;
                        }
                        else
                        {
                            var reactiveVersion = Module.Module.ReactiveVersion();
                            if (!version.Equals(reactiveVersion))
                            {
                                // The message format receives the library's assembly name as its
                                // first argument and the expected application version as its
                                // second.
                                ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.ReactiveAssemblyName(), version), ShowBoxButton.OK, ShowBoxImage.Error);
                                stop = true;
                            }
                            else
                            {
                                var drawioVersion = Module.Module.DrawioVersion();
                                if (!version.Equals(drawioVersion))
                                {
                                    ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.DrawioAssemblyName(), version), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                    stop = true;
                                }
                                else
                                {
                                    var drawioControlsVersion = Module.Module.DrawioControlsVersion();
                                    if (!version.Equals(drawioControlsVersion))
                                    {
                                        ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.DrawioControlsAssemblyName(), version), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                        stop = true;
                                    }
                                    else
                                    {
                                        var moduleVersion = Module.Module.ModuleVersion();
                                        if (!version.Equals(moduleVersion))
                                        {
                                            ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.ModuleAssemblyName(), version), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                            stop = true;
                                        }
                                        else
                                        {
                                            var bdAccessVersion = Module.Module.DbAccessVersion();
                                            if (!version.Equals(bdAccessVersion))
                                            {
                                                ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.DbAccessAssemblyName(), version), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                                stop = true;
                                            }
                                            else
                                            {
                                                var domVersion = Module.Module.DOMVersion();
                                                if (!version.Equals(domVersion))
                                                {
                                                    ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.DOMAssemblyName(), version), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                                    stop = true;
                                                }
                                                else
                                                {
                                                    var trVersion = Module.Module.TranslatorVersion();
                                                    if (!version.Equals(trVersion))
                                                    {
                                                        ds.ShowMessage(string.Format(MSC.Strings.MessageErrorAssemblyVersion, Module.Module.TranslatorAssemblyName(), version), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                                        stop = true;
                                                    }
                                                    else
                                                    {
                                                        // Reached only when all seven library versions equal
                                                        // the application version; from here on the window
                                                        // is wired up and shown.
                                                        mainWindowModel.ApplicationVersion = version;

                                                        // Lets the view model close the window without
                                                        // holding a reference to it.
                                                        mainWindowModel.RequestClose += (_, __) => window.Close();

                                                        // Window state is written and settings saved on
                                                        // close only if loading produced an instance; with a
                                                        // null Instance nothing is persisted.
                                                        window.Closed += (s, e) =>
                                                        {
                                                            // Запись настроек
                                                            if (Settings.Instance != null)
                                                            {
                                                                window.WriteSettings(Settings.Instance);
                                                                Settings.Save();
                                                            }
                                                        };

                                                        // The view model is bound before settings are
                                                        // restored and the window is shown, so it is in
                                                        // place for both.
                                                        window.DataContext = mainWindowModel;

                                                        // Чтение настроек
                                                        if (Settings.Instance != null)
                                                        {
                                                            window.ReadSettings(Settings.Instance);
                                                        }

                                                        window.Show();
                                                        window.SyncView();

                                                        // Если есть аргумент запуска, пытаемся открыть документ
                                                        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                                                        {
                                                            // Only exactly one argument is taken as a document
                                                            // path; no arguments or several are ignored.
                                                            if (lifetime.Args.Length == 1)
                                                            {
                                                                try
                                                                {
                                                                    // A failure to open or load the document only shows
                                                                    // its message; start-up continues and the window
                                                                    // stays open.
                                                                    Module.Module module = Module.Module.FileOpen(lifetime.Args[0]);
                                                                    Module.Module.Shell.LoadModule(module);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    ds.ShowMessage(string.Format(MSC.Strings.MessageErrorDocumentOpen, ex.Message), IxmeDex.Core.ShowBoxButton.OK, ShowBoxImage.Error);
                                                                }
                                                            }
                                                            // The lifetime's main window is set only on this
                                                            // success path, so a failed start never registers
                                                            // one.
                                                            lifetime.MainWindow = window;
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }

            base.OnFrameworkInitializationCompleted();

            if (stop)
            {
                // Shutdown is queued on the UI dispatcher at the highest priority instead of being
                // called directly, so it runs ahead of other queued work once this method has
                // returned; if the lifetime is not a controlled one the cast yields null and
                // nothing happens.
                Dispatcher.UIThread.InvokeAsync(
                    () => { (ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown(); },
                    DispatcherPriority.MaxValue
                );
            }
        }

        #endregion Methods 
    }
}
