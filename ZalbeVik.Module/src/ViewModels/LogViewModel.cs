/*
 * Collects log messages for a message list, keeps every message newest first, and shows those
 * whose type is ticked in a filtered copy. Messages can come from any thread; each is time-stamped
 * at once and added on the UI thread, and errors and warnings are announced through OnLogType.
 * Filter commands rebuild the shown list from the full one, and saving writes the full list with
 * one line per message, the type label and text separated by a semicolon.
 */
namespace ZalbeVik.Module.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Reactive;
    using System.Runtime.InteropServices;

    using Avalonia.Threading;

    using ZalbeVik.Module.Culture;
    using ZalbeVik.Reactive;

    using global::IxmeDex.Core;

    using ReactiveUI;

    /// <summary>
    /// Carries the type of an error or warning message to OnLogType listeners.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(LogItemType logItemType)
        {
            this.LogItemType = logItemType;
        }

        public LogItemType LogItemType { get; }
    }

    public class LogViewModel : ViewModel, ILogService
    {
        public event EventHandler<LogEventArgs> OnLogType;

        /// <summary>
        /// Extension offered in the save dialog's file filter through Strings.LogFileTemplate.
        /// </summary>
        public static string LOG_FILE_EXTENSION = "csv";

        /// <summary>
        /// Every message, newest at index 0; clearing or filtering the shown list never removes
        /// from it, and saving reads it.
        /// </summary>
        private readonly List<LogItem> _items = new List<LogItem>();

        /// <summary>
        /// Shown subset of _items, in the same newest-first order.
        /// </summary>
        public ObservableCollection<LogItem> LogItems { get; private set; } = new ObservableCollection<LogItem>();

        private IDialogService dialogSrvc;

        public LogViewModel(IDialogService dialogSrvc)
        {
            this.dialogSrvc = dialogSrvc ?? throw new ArgumentNullException(nameof(dialogSrvc));
        }

        private bool errorChecked = true;

        private bool infoChecked = true;

        private bool successChecked = true;

        private bool warningChecked = true;

        private LogItem selectedLogItem;

        /// <summary>
        /// Notifies the view, then raises OnSelectMessage with the item's Sender as event sender
        /// and its Source as argument; choosing no item raises nothing.
        /// </summary>
        public LogItem SelectedLogItem
        {
            get => this.selectedLogItem;
            set
            {
                this.selectedLogItem = value;
                this.OnPropertyChanged(nameof(this.SelectedLogItem));

                if (this.selectedLogItem != null)
                {
                    this.OnSelectMessage?.Invoke(this.selectedLogItem.Sender, this.selectedLogItem.Source);
                }
            }
        }

        public event EventHandler<object> OnSelectMessage;

        public void Info(object sender, string text, object source = null)
        {
            this.Insert(LogItemType.Info, sender, text, source);
        }

        public void Success(object sender, string text, object source = null)
        {
            this.Insert(LogItemType.Success, sender, text, source);
        }

        public void Warning(object sender, string text, object source = null)
        {
            this.Insert(LogItemType.Warning, sender, text, source);
        }

        public void Error(object sender, string text, object source = null)
        {
            this.Insert(LogItemType.Error, sender, text, source);
        }

        /// <summary>
        /// On the UI thread, the item goes to the top of the full list and, if its type is ticked,
        /// to the top of the shown list. From any other thread the call is posted to the UI
        /// dispatcher and runs again there, so the collections are changed only on the UI thread;
        /// the item then appears after the caller has returned.
        /// </summary>
        private void InsertLogItemDispatch(LogItem item)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                this._items.Insert(0, item);
                if (this.IsTypeChecked(item.Type))
                {
                    this.LogItems.Insert(0, item);
                }

                if (item.IsError || item.IsWarning)
                {
                    this.OnLogType?.Invoke(this, new LogEventArgs(item.Type));
                }
            }
            else
            {

                Dispatcher.UIThread.InvokeAsync(() => { InsertLogItemDispatch(item); }, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Stamps the message with the local time at which it is logged, not when it is shown,
        /// using the localized message format.
        /// </summary>
        private void Insert(LogItemType t, object sender, string text, object source = null)
        {
            LogItem item = new LogItem
                               {
                                   Type = t,
                                   Sender = sender,
                                   Source = source,
                                   Text = string.Format(
                                       Strings.MessageTimeFormat,
                                       DateTime.Now.ToString(),
                                       text)
                               };

            this.InsertLogItemDispatch(item);
        }

        /// <summary>
        /// Filter flag for a type; a type not listed here is never shown.
        /// </summary>
        private bool IsTypeChecked(LogItemType t)
        {
            switch (t)
            {
                case LogItemType.Error:
                    return this.errorChecked;
                case LogItemType.Info:
                    return this.InfoChecked;
                case LogItemType.Success:
                    return this.SuccessChecked;
                case LogItemType.Warning:
                    return this.WarningChecked;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Localized type label for the saved file; an unlisted type gets an empty label.
        /// </summary>
        private string MessageTypeString(LogItemType t)
        {
            switch (t)
            {
                case LogItemType.Error:
                    return Strings.MessageTypeErrors;
                case LogItemType.Info:
                    return Strings.MessageTypeInformation;
                case LogItemType.Success:
                    return Strings.MessageTypeSuccessfully;
                case LogItemType.Warning:
                    return Strings.MessageTypeWarnings;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Setting a flag does not refilter by itself; the matching command calls Resort.
        /// </summary>
        public bool ErrorChecked
        {
            get => this.errorChecked;
            set
            {
                this.errorChecked = value;
                this.OnPropertyChanged(nameof(this.ErrorChecked));
            }
        }

        public bool InfoChecked
        {
            get => this.infoChecked;
            set
            {
                this.infoChecked = value;
                this.OnPropertyChanged(nameof(this.InfoChecked));
            }
        }

        public bool SuccessChecked
        {
            get => this.successChecked;
            set
            {
                this.successChecked = value;
                this.OnPropertyChanged(nameof(this.SuccessChecked));
            }
        }

        public bool WarningChecked
        {
            get => this.warningChecked;
            set
            {
                this.warningChecked = value;
                this.OnPropertyChanged(nameof(this.WarningChecked));
            }
        }

        private ReactiveCommand<Unit, Unit> errorCommand;

        public ReactiveCommand<Unit, Unit> ErrorCommand => errorCommand ?? (errorCommand = ReactiveCommand.Create(() =>
                {
                    this.Resort(LogItemType.Error, this.errorChecked);
                }));

        private ReactiveCommand<Unit, Unit> infoCommand;

        public ReactiveCommand<Unit, Unit> InfoCommand => infoCommand ?? (infoCommand = ReactiveCommand.Create(() =>
                {
                    this.Resort(LogItemType.Info, this.infoChecked);
                }));

        private ReactiveCommand<Unit, Unit> successCommand;

        public ReactiveCommand<Unit, Unit> SuccessCommand => successCommand ?? (successCommand = ReactiveCommand.Create(() =>
                {
                    this.Resort(LogItemType.Success, this.successChecked);
                }));

        private ReactiveCommand<Unit, Unit> warningCommand;

        public ReactiveCommand<Unit, Unit> WarningCommand => warningCommand ?? (warningCommand = ReactiveCommand.Create(() =>
                {
                    this.Resort(LogItemType.Warning, this.warningChecked);
                }));

        private ReactiveCommand<Unit, Unit> clearAllCommand;

        /// <summary>
        /// Empties only the shown list; the messages stay in _items, so Restore All or a filter
        /// command brings them back and Save still writes them.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ClearAllCommand => clearAllCommand ?? (clearAllCommand = ReactiveCommand.Create(() =>
                {
                    this.LogItems.Clear();
                }));

        private ReactiveCommand<Unit, Unit> restoreAllCommand;

        /// <summary>
        /// Ticks all four types, then shows every message again in newest-first order.
        /// </summary>
        public ReactiveCommand<Unit, Unit> RestoreAllCommand => restoreAllCommand ?? (restoreAllCommand = ReactiveCommand.Create(() =>
                {
                    this.LogItems.Clear();
                    this.SuccessChecked = this.WarningChecked = true;
                    this.ErrorChecked = this.InfoChecked = this.SuccessChecked;
                    this._items.ForEach(item => { this.LogItems.Add(item); });
                }));

        private ReactiveCommand<Unit, Unit> saveCommand;

        /// <summary>
        /// Asks for a file name, starting from an empty folder; an empty result cancels.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SaveCommand => saveCommand ?? (saveCommand = ReactiveCommand.Create(() =>
                {
                    string folder = string.Empty;
                    string filename = this.dialogSrvc.SaveFile(
                        folder, Strings.LogFileName,
                        string.Format(Strings.LogFileTemplate, LOG_FILE_EXTENSION));
                    if (string.IsNullOrEmpty(filename))
                    {
                        return;
                    }

                    // An existing file is deleted before writing. Only on platforms other than
                    // Windows is the user asked here to confirm; a refusal, or a failed delete
                    // reported in a message box, stops the save.
                    if (File.Exists(filename))
                    {
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            if (this.dialogSrvc.ShowMessage(
                                    string.Format(
                                        Strings.FileExistsQuestion,
                                        filename),
                                    ShowBoxButton.YesNo,
                                    ShowBoxImage.Warning) != ShowMessageResult.Yes)
                            {
                                return;
                            }
                        }

                        try
                        {
                            File.Delete(filename);
                        }
                        catch (Exception e)
                        {
                            this.dialogSrvc.ShowMessage(
                                e.Message,
                                ShowBoxButton.OK,
                                ShowBoxImage.Error);
                            return;
                        }
                    }

                    // Each line is the type label, a semicolon and the stamped text, newest first;
                    // the whole text is written in one call.
                    StringWriter writer = new StringWriter();
                    foreach (var item in this._items)
                    {
                        writer.WriteLine($"{this.MessageTypeString(item.Type)};{item.Text}");
                    }

                    File.WriteAllText(filename, writer.ToString());
                }));

        /// <summary>
        /// Rebuilds the shown list from _items using all four current flags, keeping the
        /// newest-first order.
        /// </summary>
        private void Resort(LogItemType t, bool isChecked)
        {
            this.LogItems.Clear();
            foreach (var item in this._items)
            {
                if (this.IsTypeChecked(item.Type))
                {
                    this.LogItems.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// One log message; the Is flags let the view style it by type and let InsertLogItemDispatch
    /// pick out errors and warnings.
    /// </summary>
    public class LogItem
    {
        public LogItemType Type { get; set; }

        public object Sender { get; set; }

        public object Source { get; set; }
        
        public string Text { get; set; }

        public bool IsInfo => this.Type == LogItemType.Info;
        
        public bool IsSuccess => this.Type == LogItemType.Success;
        
        public bool IsWarning => this.Type == LogItemType.Warning;
        
        public bool IsError => this.Type == LogItemType.Error;
    }
}
