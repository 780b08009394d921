/*
 * Lists the devices and versions the manifest offers and, on command, creates a project database
 * for the chosen pair and exports it through the editor. It also implements ILogService itself:
 * each log call formats its text into MessageList, and passing this instance to ExportDocument
 * routes the export's messages there. After a successful export those messages are written to a
 * .log file beside the project and the outcome goes to the outer logService. Choosing a device
 * reloads the versions and resets the chosen version.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Text;

using ReactiveUI;

using IxmeDex.Core;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.ViewModels
{
    //----------------------------------------------------------
    class VersionConverterViewModel : ViewModel, ILogService
    {
        /// <summary>
        /// Source of the device list, each device's versions and the project database.
        /// </summary>
        private readonly ManifestAction manifest;
        private readonly Editor editor;
        private readonly MakeDocument makeDocument;
        private readonly IDialogService dialogService;
        private readonly ILogService logService;

        // --- constructor --------------------------
        public VersionConverterViewModel(ManifestAction manifest,
                                   Editor editor,
                                   MakeDocument makeDocument,
                                   IDialogService dialogService,
                                   ILogService logService)
        {
            this.manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            this.makeDocument = makeDocument ?? throw new ArgumentNullException(nameof(makeDocument));
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.logService = logService ?? throw new ArgumentNullException(nameof(logService));

            // The device list is read once here and never refreshed.
            foreach (var item in manifest.QueryDevices())
            {
                DeviceList.Add(item);
            }
        }

        // ----
        private string selectedDeviceItem;

        public string SelectedDeviceItem 
        {
            get => selectedDeviceItem;
            set
            {
                selectedDeviceItem = value;
                // Reloads the versions for every set, including null, without raising a change for
                // SelectedDeviceItem.
                UpdateVersionList();
            }
        }

        private void UpdateVersionList()
        {
            // Resets the backing field directly, so no SelectedVersionItem notification is raised
            // here.
            selectedVersionItem = null;
            VersionList.Clear();

            foreach (var item in manifest.QueryDeviceVersions(selectedDeviceItem))
            {
                VersionList.Add(item);
            }
            OnPropertyChanged(nameof(VersionList));
        }

        // ----
        private string selectedVersionItem;

        public string SelectedVersionItem 
        {
            get => selectedVersionItem;
            set
            {
                selectedVersionItem = value;
                OnPropertyChanged(nameof(SelectedVersionItem));
            }
        }
        //----
        public ObservableCollection<string> DeviceList { get; } = new ObservableCollection<string>();
        //----
        public ObservableCollection<string> VersionList { get; } = new ObservableCollection<string>();
        //----------------
        public System.Collections.ObjectModel.ObservableCollection<string> MessageList { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        // ---
        private ReactiveCommand<Unit, Unit> convertCommand;

        public ReactiveCommand<Unit, Unit> ConvertCommand
        {
            get
            {
                // Built on first access and cached. Enabled only while selectedVersionItem is
                // neither null nor empty, and run as one synchronous step.
                return convertCommand ??
                       (convertCommand = ReactiveCommand.Create(
                           () =>
                           {
                               DatabaseService dbSrv = null;
                               // A failure in parsing or project creation is caught and added to
                               // MessageList through this object's Error, leaving dbSrv null so
                               // nothing is exported.
                               try
                               {
                                   dbSrv = manifest.CreateProject(selectedDeviceItem,
                                                   ManifestAction.ParseVersion(selectedVersionItem));
                               }
                               catch (Exception e)
                               {
                                   Error(this, string.Format(Strings.MessageErrorTemplateCorrupt, e.Message));
                               }

                               if (dbSrv != null)
                               {
                                   // Cleared only once a database exists, so an earlier creation
                                   // error stays listed when creation fails.
                                   MessageList.Clear();
                                   
                                   // This object is passed as the log sink, so the export's
                                   // messages fill MessageList; an empty or null file name means
                                   // nothing was saved.
                                   string filename = editor.ExportDocument(dbSrv, this);

                                   if (!string.IsNullOrEmpty(filename))
                                   {
                                       logService.Success(this, string.Format(Strings.MessageInfoProjectSaved, filename));
                                       // Example: a saved file "a.prj" gives the log "a.log" in
                                       // the same folder.
                                       SaveMessageLog(Path.ChangeExtension(filename, "log"));
                                   }
                                   else
                                   {
                                       logService.Warning(this, Strings.MessageWarningProjectNotSaved);
                                   }
                               }
                           },
                            new PropertyBool(this,
                                o => selectedVersionItem != null && !selectedVersionItem.Equals(string.Empty))
                                .WhenAnyValue(x => x.IsTrue)
                           ));
            }
        }

        // -------------
        private void SaveMessageLog(string log_filename)
        {
            try
            {
                Encoding codePage = Encoding.GetEncoding("utf-8");

                // Overwrites any existing file and writes one MessageList entry per line as UTF-8.
                using (var stream = new StreamWriter(log_filename, false, codePage))
                {
                    foreach (var item in MessageList)
                    {
                        byte[] getBytes = System.Text.Encoding.Default.GetBytes(item);
                        byte[] getOtherBytes = System.Text.Encoding.Convert(System.Text.Encoding.Default,
                                                     codePage, getBytes);
                        stream.WriteLine(codePage.GetString(getOtherBytes));
                    }
                    stream.Close();
                }
                // Success and any failure go to the outer logService, not to MessageList.
                logService.Success(this, string.Format(Strings.MessageInfoConvertLogSaved, log_filename));
            }
            catch (Exception e)
            {
                logService.Error(this, string.Format(Strings.MessageErrorConvertLogSaved, e.Message));
            }
        }

        // -----
        public event EventHandler<object> OnSelectMessage;

        void MessageStub(object sender, object e)
        {
            OnSelectMessage?.Invoke(sender, null);
        }
        //-------------------------------------------------
        public void Info(object sender, string text, object source = null)
        {
            // All four log methods follow this pattern: format with their own template, append,
            // notify; sender and source are ignored.
            MessageList.Add(string.Format(Strings.MessageInfoFormat, text));

            OnPropertyChanged(nameof(MessageList));
        }
        //-------------------------------------------------
        public void Success(object sender, string text, object source = null)
        {
            MessageList.Add(string.Format(Strings.MessageSuccessFormat, text));

            OnPropertyChanged(nameof(MessageList));
        }
        //-------------------------------------------------
        public void Warning(object sender, string text, object source = null)
        {
            MessageList.Add(string.Format(Strings.MessageWarningFormat, text));

            OnPropertyChanged(nameof(MessageList));
        }
        //-------------------------------------------------
        public void Error(object sender, string text, object source = null)
        {
            MessageList.Add(string.Format(Strings.MessageErrorFormat, text));

            OnPropertyChanged(nameof(MessageList));
        }
    }
}
