/*
 * Implements the application's dialog interface over Avalonia file and folder dialogs and a
 * standard message box, but answers every call synchronously. Each method starts the asynchronous
 * dialog, attaches a continuation on the UI synchronization context that stores the result and
 * cancels a token source, and meanwhile runs a nested dispatcher loop until that token is
 * cancelled. Called from another thread, the file and folder methods post themselves to the UI
 * thread and spin until the posted call cancels the token. GetFile borrows a temporary host window
 * while the owner is still hidden.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using IxmeDex.Core;
using System.Threading;
using Avalonia.Threading;
using System.Threading.Tasks;
using MessageBox.Avalonia;
using MessageBox.Avalonia.DTO;
using MessageBox.Avalonia.Enums;
using System.Collections.Generic;
using System.Linq;

namespace ZalbeVik
{
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Used as the title of every message box.
        /// </summary>
        private readonly string _appName;

        public DialogService(Window mainWindow, string appName)
        {
            Owner = mainWindow;
            _appName = appName;
        }

        #region IDialogService

        /// <summary>
        /// Окно-владелец
        /// </summary>
        public object Owner { get; }

        /// <summary>
        /// Returns the single chosen path, or an empty string when the user cancels, picks nothing
        /// or the dialog task does not complete successfully.
        /// </summary>
        public string GetFile(string defaultFileName, string filter, string caption = "")
        {
            string res = string.Empty;

            // Фильтры
            // "текстовые документы (*.txt)|*.txt|все файлы (*.*)|*.*"
            var filters = filter.Split('|');
            // filter is a |-separated list of name and pattern pairs; an odd count, including an
            // empty filter (one empty element), adds no filters at all, and a null filter throws
            // on Split.
            List<FileDialogFilter> filters4OFD = new List<FileDialogFilter>();
            if (filters.Length != 0 && filters.Length % 2 == 0)
            {
                for (int i = 0; i < filters.Length; i += 2)
                {
                    // Patterns within a pair are split on ; and lose their *. prefix, leaving bare
                    // extensions: Images|*.png; *.jpg yields the name Images with png and jpg, and
                    // *.* becomes *.
                    filters4OFD.Add(new FileDialogFilter { Name = filters[i], Extensions = filters[i + 1].Split(';').Select(e => e.Trim().Replace("*.", "")).ToList() });
                }
            }

            // Т.к. мы не можем остановить(?) закрытие диалогового окна в коллбеке, то явно зацикливаем поток
            // Ссылка: https://github.com/AvaloniaUI/Avalonia/issues/4640
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // On the UI thread the dialog is shown here and a nested MainLoop keeps the UI
                // running until the continuation cancels the token, so the method returns
                // synchronously with res filled in.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    // InitialFileName is set only for a non-empty default name.
                    var ofd = string.IsNullOrEmpty(defaultFileName) ? new OpenFileDialog
                    {
                        AllowMultiple = false,
                        Filters = filters4OFD
                    } : new OpenFileDialog
                    {
                        InitialFileName = defaultFileName,
                        AllowMultiple = false,
                        Filters = filters4OFD
                    };

                    if (!string.IsNullOrEmpty(caption))
                    {
                        ofd.Title = caption;
                    }

                    var host = ShowHost();
                    // as binds tighter than ??, so with no host the dialog is parented to Owner
                    // cast to Window, or to null if Owner is not a Window.
                    ofd.ShowAsync(host ?? Owner as Window).ContinueWith(t =>
                    {
                        // The host is closed first so it disappears as soon as the dialog ends;
                        // its Closed handler then restores the shutdown mode.
                        host?.Close();
                        var fileNames = t.IsCompletedSuccessfully ? t.Result : null;
                        res = fileNames != null && fileNames.Length != 0 ? t.Result[0] : string.Empty;
                        // The continuation runs on the UI context inside the nested loop, and
                        // cancelling here is what ends that loop.
                        cancellationTokenSource.Cancel();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                    Dispatcher.UIThread.MainLoop(cancellationTokenSource.Token);
                }
                else
                {
                    // Off the UI thread the same method is re-entered on the UI thread at top
                    // priority, while this thread spins on the token until that call has stored
                    // res.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        res = GetFile(defaultFileName, filter, caption);
                        cancellationTokenSource.Cancel();
                    }, DispatcherPriority.MaxValue);
                    while (!cancellationTokenSource.IsCancellationRequested);
                }
            }
            return res;
        }

        /// <summary>
        /// Avalonia 11 shows no dialog over a window not shown yet (the start-up manifest prompt), so
        /// a bare host window stands in; while it is up it must not count as the app's last window.
        /// </summary>
        Window ShowHost()
        {
            // Returns null, so the caller parents the dialog to Owner, when Owner is not a Window
            // or is already visible.
            if (Owner is not Window owner || owner.IsVisible)
                return null;
            // A 1x1 window without decorations or taskbar entry, just enough to own the dialog.
            var host = new Window { Width = 1, Height = 1, SystemDecorations = SystemDecorations.None, ShowInTaskbar = false };
            // If the lifetime already shuts down only on explicit request nothing is switched;
            // otherwise the current mode is saved and replaced by explicit shutdown.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.ShutdownMode != ShutdownMode.OnExplicitShutdown)
            {
                var mode = lifetime.ShutdownMode;
                lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The saved mode is restored in a later dispatcher pass, after the close has been
                // processed, so closing the host itself cannot end the application.
                host.Closed += (s, e) => Dispatcher.UIThread.Post(() => lifetime.ShutdownMode = mode);
            }
            host.Show();
            return host;
        }

        /// <summary>
        /// Follows GetFile's synchronous pattern without a host window; res takes the dialog result
        /// unchanged, with no mapping of a missing selection to an empty string as in GetFile.
        /// </summary>
        public string GetFolder(bool showNewFolderButton, string selectedPath, string caption = "")
        {
            string res = string.Empty;
            // Т.к. мы не можем остановить(?) закрытие диалогового окна в коллбеке, то явно зацикливаем поток
            // Ссылка: https://github.com/AvaloniaUI/Avalonia/issues/4640
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    var ofd = new OpenFolderDialog
                    {
                        Directory = selectedPath,
                        Title = !string.IsNullOrEmpty(caption) ? caption : string.Empty
                    };
                    ofd.ShowAsync(Owner as Window).ContinueWith(t =>
                    {
                        res = t.Result;
                        cancellationTokenSource.Cancel();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                    Dispatcher.UIThread.MainLoop(cancellationTokenSource.Token);
                }
                else
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        res = GetFolder(showNewFolderButton, selectedPath, caption);
                        cancellationTokenSource.Cancel();
                    }, DispatcherPriority.MaxValue);
                    while (!cancellationTokenSource.IsCancellationRequested);
                }
            }
            return res;
        }

        /// <summary>
        /// Parses filter exactly as GetFile does and returns the dialog's chosen path as given,
        /// without GetFile's mapping to an empty string.
        /// </summary>
        public string SaveFile(string path, string defaultFileName, string filter, FileIsValid validate = null, string caption = "")
        {
            string res = string.Empty;

            // Фильтры
            // "текстовые документы (*.txt)|*.txt|все файлы (*.*)|*.*"
            var filters = filter.Split('|');
            List<FileDialogFilter> filters4SFD = new List<FileDialogFilter>();
            if (filters.Length != 0 && filters.Length % 2 == 0)
            {
                for (int i = 0; i < filters.Length; i += 2)
                {
                    filters4SFD.Add(new FileDialogFilter { Name = filters[i], Extensions = filters[i + 1].Split(';').Select(e => e.Trim().Replace("*.", "")).ToList() });
                }
            }

            // Т.к. мы не можем остановить(?) закрытие диалогового окна в коллбеке, то явно зацикливаем поток
            // Ссылка: https://github.com/AvaloniaUI/Avalonia/issues/4640
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    // InitialFileName is passed even when defaultFileName is empty or null.
                    var sfd = new SaveFileDialog
                    {
                        InitialFileName = defaultFileName,
                        Filters = filters4SFD
                    };

                    if (!string.IsNullOrEmpty(caption))
                    {
                        sfd.Title = caption;
                    }

                    sfd.ShowAsync(Owner as Window).ContinueWith(t =>
                    {
                        res = t.Result;
                        cancellationTokenSource.Cancel();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                    Dispatcher.UIThread.MainLoop(cancellationTokenSource.Token);
                }
                else
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        res = SaveFile(path, defaultFileName, filter, validate, caption);
                        cancellationTokenSource.Cancel();
                    }, DispatcherPriority.MaxValue);
                    while (!cancellationTokenSource.IsCancellationRequested);
                }
            }
            return res;
        }

        /// <summary>
        /// Maps the four listed button sets one to one; any other value keeps the OkAbort default.
        /// </summary>
        ButtonEnum ConvertShowBoxButtonToButtonEnum(ShowBoxButton button)
        {
            ButtonEnum res = ButtonEnum.OkAbort;
            switch (button)
            {
                case ShowBoxButton.OK:
                    res = ButtonEnum.Ok;
                    break;
                case ShowBoxButton.YesNo:
                    res = ButtonEnum.YesNo;
                    break;
                case ShowBoxButton.YesNoCancel:
                    res = ButtonEnum.YesNoCancel;
                    break;
                case ShowBoxButton.OKCancel:
                    res = ButtonEnum.OkCancel;
                    break;
            }
            return res;
        }

        Icon ConvertShowBoxImageToButtonIcon(ShowBoxImage icon)
        {
            // Image values not listed below give no icon.
            Icon res = Icon.None;
            switch (icon)
            {
                case ShowBoxImage.Error:
                    res = Icon.Error;
                    break;
                case ShowBoxImage.Information:
                    res = Icon.Info;
                    break;
                case ShowBoxImage.Warning:
                    res = Icon.Warning;
                    break;
                case ShowBoxImage.Question:
                    res = Icon.Plus;
                    break;
            }
            return res;
        }

        ShowMessageResult ConvertButtonResultToShowMessageResult(ButtonResult buttonResult)
        {
            // Yes, No, Ok and None map directly; every other button result, Cancel included,
            // becomes Cancel.
            ShowMessageResult res = ShowMessageResult.None;
            switch (buttonResult)
            {
                case ButtonResult.Ok:
                    res = ShowMessageResult.Ok;
                    break;
                case ButtonResult.Yes:
                    res = ShowMessageResult.Yes;
                    break;
                case ButtonResult.No:
                    res = ShowMessageResult.No;
                    break;
                case ButtonResult.None:
                    res = ShowMessageResult.None;
                    break;
                default:
                    res = ShowMessageResult.Cancel;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Blocks the caller in a nested dispatcher loop until the box closes, then converts the
        /// clicked button to the interface's result type.
        /// </summary>
        public ShowMessageResult ShowMessage(string message, ShowBoxButton button, ShowBoxImage icon)
        {
            // Второй напильник - определяем результат работы диалогового окна
            var result = ButtonResult.Cancel; // ButtonResult.Cancel - просто заранее определившись что вернём это явно
            // Второй напильник - зацикливаем поток, в обработчике выходим из цикла окончания результата
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // The box is titled with the application name and centred on Owner; button and
                // icon values are converted to the message box library's own enums.
                var mbsp = new MessageBoxStandardParams
                {
                    ButtonDefinitions = ConvertShowBoxButtonToButtonEnum(button),
                    ContentTitle = _appName,
                    ContentMessage = message,
                    Icon = ConvertShowBoxImageToButtonIcon(icon),
                    Style = Style.Windows,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                MessageBoxManager.GetMessageBoxStandardWindow(mbsp).ShowDialog(Owner as Window).ContinueWith(t =>
                {
                    // Overwrites the preset Cancel with the button actually used before ending the
                    // nested loop.
                    result = t.Result;
                    cancellationTokenSource.Cancel();
                }, TaskScheduler.FromCurrentSynchronizationContext());

                Dispatcher.UIThread.MainLoop(cancellationTokenSource.Token);
            }

            return ConvertButtonResultToShowMessageResult(result);
        }
        #endregion IDialogService
    }
}
