/*
 * Hosts one open diagram in the editor shell: either a project file, or a macro template tab that
 * lives inside a project and saves through that project. Static state is shared by every instance:
 * the shell, the settings, the clipboard, the registry of open modules and a single set of
 * side-panel views. Activate binds the current instance's view models into those panels and
 * Deactivate unbinds them. Settings must be set and Initialize must run before any module is
 * built, because the constructor uses the shell's dialog service. A project module owns its child
 * template modules, and closing, save-as, debugging and library refreshes fan out from it to them.
 */
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;

namespace ZalbeVik.Module
{
    using Avalonia.Controls;
    using Avalonia.Layout;
    using Avalonia.VisualTree;
    using IxmeDex;
    using IxmeDex.Core;
    using IxmeDex.DbAccess;
    using IxmeDex.DOM;
    using IxmeDex.Files;
    using ZalbeVik.Module.Culture;
    using ZalbeVik.Module.Debug;
    using ZalbeVik.Module.Models;
    using ZalbeVik.Module.ViewModels;
    using ZalbeVik.Module.Views;
    using ZalbeVik.Reactive;
    using Drawio;
    using Drawio.Stencils;
    using Drawio.Tools;
    using DrawioSELRIREN;
    using SkiaSharp;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class Module : IModuleLogic, IModule
    {
        /// <summary>
        /// File extensions and filter templates used by the open, save and manifest dialogs below.
        /// They are static and not readonly, so any code can change them for every module at once.
        /// </summary>
        public static string MANIFEST_FILE_EXTENSION = "cfg";
        public static string DIADEM_FILE_EXTENSION = "dlgx";
        public static string DEV_KEY_FILE_EXTENSION = "key";
        public static string DEV_LIC_FILE_EXTENSION = "lic";
        public static string CERTIFICATE_FILE_TEMPLATE = "*.crt;*.pem;*.der";
        public static string BIN_FILE_EXTENSION = ".bin";
        public static string CORE_FILE_EXTENSION = ".exe";
        public static string JPG_FORMAT_EXTENSION = "jpg";
        public static string PNG_FORMAT_EXTENSION = "png";
        public static string BMP_FORMAT_EXTENSION = "bmp";
        /// <summary>
        /// Passed as the command count to the Editor that every module creates in its constructor.
        /// </summary>
        public static int COMMAND_COUNT = 32;
        /// <summary>
        /// How many of the newest applied versions GetLastProjectVersions leaves on disk. With 2
        /// and a document at version 10, backup copies up to v8 are deleted, so v9 and v10 stay.
        /// </summary>
        public static int LAST_APPLIED_VERSIONS = 2;

        /// <summary>
        /// A second hash that CheckAccessToMacroDoc accepts besides the template's own
        /// LockPassword. It is compared with the same ComputePasswordHash text form.
        /// </summary>
        private static readonly string BAK_LOCK_PASSWORD_HASH = "<BACKUP_LOCK_PASSWORD_HASH>";

        /// <summary>
        /// Style of the hint box that the debugger view shows. It is handed to docView.SetDebuger
        /// each time a debugger starts.
        /// </summary>
        private readonly Drawio.HintOptions hintOptions = new Drawio.HintOptions
        {
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black),
            BorderThickness = 1,
            BorderBackground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.LightYellow),
            Padding = 4,
            TextForeground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black),
            TextSize = 10,
            TextWeight = Avalonia.Media.FontWeight.Normal
        };

        /// <summary>
        /// Registry of every open module, both projects and template tabs. ProjectEditing searches
        /// it, and the open, close and template paths add to it and remove from it.
        /// </summary>
        private static readonly List<Module> modules = new List<Module>();
        /// <summary>
        /// One clipboard for all modules, so a fragment copied in one document can be pasted into
        /// another.
        /// </summary>
        private static readonly Clipboard clipboard = new Clipboard();
        /// <summary>
        /// Panel views are created once and shared by all modules. Only the active module's view
        /// models are bound to them, through Activate.
        /// </summary>
        private static readonly LibView libView = new LibView();
        private static readonly UnitView unitView = new UnitView();
        private static readonly HistoryView historyView = new HistoryView();
        private static readonly JumpsView jumpsView = new JumpsView();
        private static readonly MacroTypeView macroTypeView = new MacroTypeView();
        private static readonly LogView logView = new LogView();
        private static HomeView homeView;
        private static HomeViewModel homeViewModel;
        private static HomeNewViewModel homeNewViewModel;
        private static HomeOpenViewModel homeOpenViewModel;
        private static HomeOptionsViewModel homeOptionsViewModel;
        private static HomeInfoViewModel homeInfoViewModel;

        /// <summary>
        /// Tab objects returned by shell.AddView for the library and macro-type panels. They are
        /// later passed in PanelVisibleEventArgs, so listeners can tell which tab to show or hide.
        /// </summary>
        private static object tabLibViewModel;
        private static object tabMacroTypeViewModel;

        private readonly Document document;
        private readonly IStorage storage;
        private readonly DocView docView;
        private readonly MacroStencil stencil;

        private readonly LibraryViewModel libViewModel;
        private readonly HistoryViewModel historyViewModel;
        private readonly DocViewModel docViewModel;
        private readonly UnitViewModel unitViewModel;
        private readonly JumpsViewModel jumpsViewModel;
        private readonly MacroTypeViewModel macroTypeViewModel;
        private readonly LogViewModel logViewModel;

        /// <summary>
        /// Null for a project module. For a template tab it refers to the project module whose
        /// document and storage the tab shares, and IsMain tests this.
        /// </summary>
        private Module mainModule = null;

        /// <summary>
        /// Template tabs opened from this project. They are filled only on the main module, by
        /// OpenMacroTemplate and DoMacroDocumentAdd.
        /// </summary>
        public List<Module> ChildModules { get; } = new List<Module>();

        public Document Document
        {
            get { return this.document; }
        }

        public IStorage Storage
        {
            get { return this.storage; }
        }

        /// <summary>
        /// Each of these helpers reads the name of the assembly that declares a known type.
        /// Version.ToString gives a four-part form such as 1.2.0.0. GetName().ToString gives the
        /// full display name with version, culture and public key token.
        /// </summary>
        public static string DrawioVersion()
        {
            return typeof(Drawio.DrawingEditor).Assembly.GetName().Version.ToString();
        }

        public static string DrawioAssemblyName()
        {
            return typeof(Drawio.DrawingEditor).Assembly.GetName().ToString();
        }

        public static string DrawioControlsVersion()
        {
            return typeof(Drawio.Drawbox).Assembly.GetName().Version.ToString();
        }

        public static string DrawioControlsAssemblyName()
        {
            return typeof(Drawio.Drawbox).Assembly.GetName().ToString();
        }

        public static string ModuleVersion()
        {
            return typeof(Module).Assembly.GetName().Version.ToString();
        }

        public static string ModuleAssemblyName()
        {
            return typeof(Module).Assembly.GetName().ToString();
        }

        public static string DbAccessVersion()
        {
            return typeof(DataRepository).Assembly.GetName().Version.ToString();
        }

        public static string DbAccessAssemblyName()
        {
            return typeof(DataRepository).Assembly.GetName().ToString();
        }

        public static string TranslatorVersion()
        {
            return typeof(IxmeDex.Translator.ExSysApplication).Assembly.GetName().Version.ToString();
        }

        public static string TranslatorAssemblyName()
        {
            return typeof(IxmeDex.Translator.ExSysApplication).Assembly.GetName().ToString();
        }

        public static string DOMVersion()
        {
            return typeof(Document).Assembly.GetName().Version.ToString();
        }

        public static string DOMAssemblyName()
        {
            return typeof(Document).Assembly.GetName().ToString();
        }

        public static string ReactiveVersion()
        {
            return typeof(ViewModel).Assembly.GetName().Version.ToString();
        }

        public static string ReactiveAssemblyName()
        {
            return typeof(ViewModel).Assembly.GetName().ToString();
        }

        /// <summary>
        /// Non-null only while this module is debugging. The Edit*CanExecute checks below read it
        /// to block editing during a debug session.
        /// </summary>
        private Debuger DocDebuger { get; set; } = null;

        public static IShell Shell { get; private set; }

        public Editor Editor { get; }

        public Communicator CommDevice { get; }

        public event EventHandler OnModified;

        public event EventHandler OnInternalClosed;

        public object Container { get; set; }

        /// <summary>
        /// The view the shell shows for this module. It is created once in the constructor.
        /// </summary>
        public object Content
        {
            get
            {
                return this.docView;
            }
        }

        #region IModuleLogic
        public bool IsModified
        {
            get
            {
                return this.Editor.IsModified;
            }
        }

        public ILogService LogService
        {
            get
            {
                return this.logViewModel;
            }
        }

        public string FullFilePath
        {
            get
            {
                return this.storage.FileName;
            }
        }

        /// <summary>
        /// Setting this after construction changes IsMain, the title and where FileSave and
        /// FileSaveAs send their work.
        /// </summary>
        public Module MainModule
        {
            get
            {
                return this.mainModule;
            }
            set
            {
                this.mainModule = value;
            }
        }
        #endregion

        internal static ModuleSettings Settings { get; private set; }

        /// <summary>
        /// Modules built around a stencil take their title from it. All others build it in
        /// GetDocumTille.
        /// </summary>
        public string Title
        {
            get
            {
                if (this.stencil == null)
                {
                    return this.GetDocumTille();
                }

                return this.stencil.Title;
            }
        }

        /// <summary>
        /// Formats the device type and its converted version, for example "Controller v" followed
        /// by what ManifestAction.ConvertVersion returns.
        /// </summary>
        public string ProjectInfo
        {
            get
            {
                return string.Format("{0} v{1}", this.document.Data.DeviceInfo.DeviceType,
                    ManifestAction.ConvertVersion(this.document.Data.DeviceInfo.Version));
            }
        }

        /// <summary>
        /// A template tab joins the project title and its own FullName, which OpenMacroTemplate
        /// sets to the macro type label. Project Plant with label Mixer gives Plant\Mixer. A
        /// project shows its storage title without extension, so Plant.dlgx gives Plant.
        /// </summary>
        private string GetDocumTille()
        {
            if (MainModule != null)
            {
                return MainModule.Title + "\\" + document.FullName;
            }
            else
            {
                return Path.GetFileNameWithoutExtension(this.storage.Title);
            }
        }

        /// <summary>
        /// Builds fresh settings stamped with the current time as text, and keeps them as the
        /// static Settings that Initialize later checks.
        /// </summary>
        public static object CreateDefaultSettings()
        {
            Settings = new ModuleSettings(DateTime.Now.ToString());
            return Settings;
        }

        /// <summary>
        /// Only a ModuleSettings instance replaces Settings. For null or any other type the current
        /// settings stay and false is returned.
        /// </summary>
        public static bool TrySetSettings(object settings)
        {
            if (settings != null)
            {
                var moduleSettings = settings as ModuleSettings;
                if (moduleSettings != null)
                {
                    Settings = moduleSettings;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shell and homeView are stored before any check. A missing manifest whose replacement the
        /// user cancels still returns false with both assigned and no panels added. Settings must
        /// already be set, or this throws.
        /// </summary>
        public static bool Initialize(IShell shell, HomeView homeView)
        {
            Module.Shell = shell ?? throw new ArgumentNullException(nameof(shell));
            Module.homeView = homeView ?? throw new ArgumentNullException(nameof(homeView));

            if (Settings == null)
                throw new Exception(ZalbeVik.Module.Culture.Strings.SettingsNoClassError);

            if (string.IsNullOrEmpty(Settings.ManifestFile))
                throw new Exception(ZalbeVik.Module.Culture.Strings.ManifestNoFileError);

            // Asks for the manifest again when the stored path no longer exists, using the old
            // path as the dialog's starting point.
            if (!File.Exists(Settings.ManifestFile))
            {
                string oldFileName = Settings.ManifestFile;
                string filename = Module.Shell.DialogService.GetFile(oldFileName,
                    String.Format(ZalbeVik.Module.Culture.Strings.ManifestFileTemplate, MANIFEST_FILE_EXTENSION));
                if (string.IsNullOrEmpty(filename))
                    return false;

                Settings.ManifestFile = filename;
            }

            homeNewViewModel = new HomeNewViewModel(Module.Shell.DialogService);
            homeView.HomeNewView.DataContext = homeNewViewModel;

            homeOpenViewModel = new HomeOpenViewModel(Module.Shell.DialogService);
            homeView.HomeOpenView.DataContext = homeOpenViewModel;

            homeOptionsViewModel = new HomeOptionsViewModel();
            homeView.HomeOptionsView.DataContext = homeOptionsViewModel;

            homeInfoViewModel = new HomeInfoViewModel();
            homeView.HomeInfoView.DataContext = homeInfoViewModel;

            // The order of this array fixes the indices used below: NewProject selects Views[1],
            // OpenProject Views[0], and the project-info methods use Views[3].
            homeViewModel = new HomeViewModel(new IHomeViewModel[]
            {
                homeOpenViewModel,
                homeNewViewModel,
                homeOptionsViewModel,
                homeInfoViewModel
            });
            homeView.DataContext = homeViewModel;

            shell.AddView(Module.unitView, RegionSide.Left);

            // The returned tab objects are kept so that the library and macro-type panels can be
            // hidden while debugging and shown again afterwards.
            tabLibViewModel = shell.AddView(Module.libView, RegionSide.Left);
            shell.AddView(Module.jumpsView, RegionSide.Left);

            tabMacroTypeViewModel = shell.AddView(Module.macroTypeView, RegionSide.Left);

            shell.AddView(Module.historyView, RegionSide.Right);
            shell.AddView(Module.logView, RegionSide.Bottom);

            return true;
        }

        public static void NewProject()
        {
            homeViewModel.SelectedView = homeViewModel.Views[1];
        }

        public static void OpenProject()
        {
            homeViewModel.SelectedView = homeViewModel.Views[0];
        }



        public static void EnableProjectInfo()
        {
            homeViewModel.Views[3].IsEnabled = true;
        }

        public static void DisableProjectInfo()
        {
            homeViewModel.Views[3].IsEnabled = false;
        }

        /// <summary>
        /// A template tab shows the comment view of its project, not of itself, before the info
        /// page is selected.
        /// </summary>
        public void FileOpenInfo()
        {
            homeInfoViewModel.BindProjectCommentView(IsMain ? new ProjectCommentView(this) : new ProjectCommentView(MainModule));
            homeViewModel.SelectedView = homeViewModel.Views[3];
        }

        public static void SaveProjectAs()
        {
        }

        /// <summary>
        /// True when any open module's storage file name, lowercased, equals the given name exactly
        /// as passed.
        /// </summary>
        public static bool ProjectEditing(string filename)
        {
            foreach (var item in modules)
                if (item.storage.FileName.ToLower().Equals(filename))
                    return true;
            return false;
        }

        /// <summary>
        /// A template tab is built with the project's storage and a mainModule. A project is built
        /// with its own storage and none. The stencil argument is null on both paths shown.
        /// </summary>
        public Module(IStorage storageParam, Document documentParam, MacroStencil stencil, Module mainModule = null)
        {
            this.storage = storageParam;
            this.document = documentParam;
            this.stencil = stencil;

            this.mainModule = mainModule;

            // Each module gets its own log, communicator and editor, so log output, device state
            // and undo history stay per document. Module.Shell must already be set.
            this.logViewModel = new LogViewModel(Module.Shell.DialogService);
            this.logViewModel.OnLogType += this.DoLogTypeAction;

            this.CommDevice = new Communicator();
            this.CommDevice.LogService = LogService;
            this.CommDevice.OnCommunicatorEvent += DoCommunicatorEvent;
            this.CommDevice.OnProjectApply += DoProjectApplyEvent;

            this.Editor = new Editor(this.document, Module.COMMAND_COUNT, Module.Shell.DialogService, this.LogService, Module.clipboard);

            this.docView = new DocView();
            this.docView.Module = this;
            this.docView.Drawbox.OnScaleChanged += this.Drawbox_OnScaleChanged;
            this.docViewModel = this.docView.ViewModel;

            // The library view model is given callbacks into this module: the book name dialog,
            // the stencil image renderer, and a refresh that reaches the project and all its
            // template tabs.
            this.libViewModel = new LibraryViewModel(
                this,
                this.ShowBookNameDialog,
                this.LoadImage,
                Module.Shell.DialogService,
                this.LogService,
                p => { this.UpdateLibraryView(); });

            this.historyViewModel = new HistoryViewModel(this);

            this.unitViewModel = new UnitViewModel(this.Editor, this.CommDevice);
            this.jumpsViewModel = new JumpsViewModel(this.Editor);
            this.macroTypeViewModel = new MacroTypeViewModel(this, this.Editor);

            // Editor modifications are re-raised from this module, so the shell can listen here
            // without knowing the editor.
            this.Editor.OnModified += (s, e) => { this.OnModified?.Invoke(s, e); };
            this.Editor.OnMacroDocumentAdd += this.DoMacroDocumentAdd;
            this.Editor.OnMacroDocumentDel += this.DoMacroDocumentDel;
        }

        private void Drawbox_OnScaleChanged(object sender, int e)
        {
            this.OnScaleChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Converts the drawbox scale factor to a whole percent by truncation. A scale of 1.25
        /// gives 125 and 0.333 gives 33.
        /// </summary>
        public int Scale
        {
            get => (int)(this.docView.Drawbox.Scale * 100);
        }

        /// <summary>
        /// Starts this module first. If that fails and the debugger is closed, the children are not
        /// touched. Children get the type of the debugger now running, not the requested type, so a
        /// running session keeps its type.
        /// </summary>
        private void StartMainDebuging(DebugerType type, DebugerMode mode, uint timeStep = 0)
        {
            this.StartDebuging(type, mode, timeStep);
            if (this.DocDebuger == null)
                return;

            foreach (var item in ChildModules)
            {
                item.StartDebuging(this.DocDebuger.Type, mode, timeStep);
            }
        }

        /// <summary>
        /// On the first call a debugger is created for the active page. The lib and macro-type
        /// panels are disabled, and the editor's selection moves into the debugger. On later calls
        /// only step-by-tag mode restores the active page, keeping the selected shape.
        /// </summary>
        private void StartDebuging(DebugerType type, DebugerMode mode, uint timeStep = 0)
        {
            if (DocDebuger == null)
            {
                // Read before Unselect below clears it, so the same shape can be selected in the
                // debugger.
                var selShape = this.Editor.Selected.Count() > 0 ? this.Editor.Selected.First() : null;

                this.DocDebuger = new Debuger(this.Editor, this.CommDevice, this.Document, this.Editor.ActivePage, type);

                this.docView.SetDebuger(this.DocDebuger, new DebugerHint(this.CommDevice, this.Document), this.hintOptions);
                this.jumpsViewModel.Debuger = this.DocDebuger;

                this.DisableLibPanel();
                this.DisableMacroTypePanel();

                this.Editor.Unselect();
                this.Editor.DebugMode = true;

                if (null != selShape) DocDebuger.SelectedShape = selShape;
            }
            else
            {
                if (this.DocDebuger.Mode == DebugerMode.StepByTag)
                {
                    var selShape = this.DocDebuger.SelectedShape;
                    this.DocDebuger.RestoreActivePage();
                    if (null != selShape) this.DocDebuger.SelectedShape = selShape;
                }
            }

            // Only the project drives the real session. Template tabs only mirror it with
            // VirtualStart. If the real start fails, everything set up above is undone by
            // CloseDebuging.
            if (this.IsMain)
            {
                if (this.DocDebuger.Start(mode, timeStep))
                {
                    this.docView.ViewModel.UpdateDebugControlState();
                }
                else
                {
                    this.CloseDebuging();
                }
            }
            else
            {
                this.DocDebuger.VirtualStart();
            }
        }

        /// <summary>
        /// Render properties are set once, on the first start only. A simulator connection debugs
        /// locally. Any other connection, null included, debugs remotely. The step-by-time and
        /// step-by-tag variants below follow the same rule.
        /// </summary>
        public void StartRealtimeDebuging()
        {
            if (DocDebuger == null)
                Debuger.SetDebugRenderProperties();

            this.StartMainDebuging(
                this.TypeCommunication is TypeCommunicationSimulator ?
                DebugerType.Local : DebugerType.Remote,
                DebugerMode.Realtime);
        }

        public void StartStepTimeDebuging(uint timeStep)
        {
            if (DocDebuger == null)
                Debuger.SetDebugRenderProperties();

            this.StartMainDebuging(
                this.TypeCommunication is TypeCommunicationSimulator ?
                DebugerType.Local : DebugerType.Remote,
                DebugerMode.StepByTime, timeStep);
        }

        public void StartStepTagDebuging()
        {
            if (DocDebuger == null)
                Debuger.SetDebugRenderProperties();

            this.StartMainDebuging(
                this.TypeCommunication is TypeCommunicationSimulator ?
                DebugerType.Local : DebugerType.Remote,
                DebugerMode.StepByTag);
        }

        /// <summary>
        /// Undoes StartDebuging's setup and hands the debugger's selected shape back to the editor.
        /// DocDebuger must be non-null here. The macro-type panel returns only on the project, as
        /// template tabs keep it disabled.
        /// </summary>
        private void CloseDebuging()
        {
            var selShape = this.DocDebuger.SelectedShape;

            this.jumpsViewModel.Debuger = null;

            this.EnableLibPanel();
            if (IsMain)
                this.EnableMacroTypePanel();

            this.Editor.DebugMode = false;

            this.docView.SetDebuger(null, null, null);

            this.DocDebuger.Close();
            this.DocDebuger = null;

            if (null != selShape)
                this.Editor.SelectShape(selShape);
        }

        /// <summary>
        /// On the project this stops the session and the local core of a Local session. It stops
        /// the children, then closes the project's debugger before the children's. A template tab
        /// on its own only stops virtually and keeps its debugger.
        /// </summary>
        public void StopDebuging()
        {
            if (this.DocDebuger != null)
            {
                if (IsMain)
                {
                    this.DocDebuger.Stop();
                    if (this.DocDebuger.Type == DebugerType.Local) this.DocDebuger.StopLocalCore();
                    this.ChildModules.ForEach(a => a.StopDebuging());
                    this.CloseDebuging();
                    this.ChildModules.ForEach(a => a.CloseDebuging());
                    this.docView.ViewModel.UpdateDebugControlState();
                }
                else
                {
                    this.DocDebuger.VirtualStop();
                }
            }
        }

        /// <summary>
        /// Renders a stencil's page off screen to a bitmap for the library. The canvas is not in a
        /// visual tree, so Measure and Arrange must run first or Render draws nothing. The image is
        /// saved to memory and read back as a Bitmap.
        /// </summary>
        private Avalonia.Media.Imaging.Bitmap LoadImage(MacroStencil stencil)
        {
            var canvas = new Avalonia.Controls.Canvas()
            {
                Width = stencil.Width,
                Height = stencil.Height,
                DataContext = stencil,
            };
            var render = new Drawio.Render(canvas);
            render.Page = stencil.Page;

            var stream = new System.IO.MemoryStream();
            int width = (int)canvas.Width;
            int height = (int)canvas.Height;

            // The target size is the stencil's content size at 96 DPI, while the canvas is laid
            // out at the stencil's full Width and Height.
            var image = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(stencil.ContentWidth, stencil.ContentHeight), new Avalonia.Vector(96, 96));
            canvas.Measure(new Avalonia.Size(width, height));
            canvas.Arrange(new Avalonia.Rect(new Avalonia.Size(width, height)));

            image.Render(canvas);
            image.Save(stream);

            // Rewound so that the Bitmap reads the saved image from its start rather than from the
            // end of what was just written.
            stream.Position = 0;

            return new Avalonia.Media.Imaging.Bitmap(stream);
        }

        /// <summary>
        /// Opens the book name dialog pre-filled with the library's next free name. The library's
        /// own check validates each entry. Returns whatever string the dialog closes with.
        /// </summary>
        private async Task<string> ShowBookNameDialog()
        {
            var viewmodel = new BookNameViewModel(this.libViewModel.ValidateBookName)
            {
                Name = this.libViewModel.GetNewBookName()
            };

            var window = new Views.BookNameDialog
            {
                DataContext = viewmodel
            };

            viewmodel.OnCloseWindow += window.OnCloseWindow;

            return await window.ShowDialog<string>(Module.Shell.DialogService.Owner as Window);
        }

        /// <summary>
        /// Binds this module's view models into the shared panels. While debugging, the library
        /// panel stays disabled. A template tab always has its macro-type panel disabled and
        /// refreshes its unit type list.
        /// </summary>
        public void Activate()
        {
            this.isActive = true;

            logView.DataContext = this.logViewModel;

            unitView.DataContext = this.unitViewModel;
            unitView.GrdAss.DataContext = this.unitViewModel.AssViewModel;

            jumpsView.Init(this.jumpsViewModel);

            libView.DataContext = this.libViewModel;
            historyView.DataContext = this.historyViewModel;
            macroTypeView.DataContext = this.macroTypeViewModel;

            if (this.DocDebuger != null)
            {
                this.DisableLibPanel();
            }
            else
            {
                this.EnableLibPanel();
            }

            if (this.IsMain)
            {
                if (this.DocDebuger != null)
                {
                    this.DisableMacroTypePanel();
                }
                else
                {
                    this.EnableMacroTypePanel();
                }
            }
            else
            {
                this.DisableMacroTypePanel();
                unitViewModel.UpdateUnitTypeList();
            }
        }

        /// <summary>
        /// Clears the panel bindings so that no view keeps showing this module's data. The jumps
        /// view is not unbound here, and Activate re-initialises it.
        /// </summary>
        public void Deactivate()
        {
            this.isActive = false;

            unitView.DataContext = null;
            unitView.GrdAss.DataContext = null;
            libView.DataContext = null;
            macroTypeView.DataContext = null;
            historyView.DataContext = null;

            logView.DataContext = null;
        }

        private bool isActive = false;

        public bool IsActive
        {
            get { return this.isActive; }
        }

        /// <summary>
        /// Creates a one-page document, sets its FullName to the file path and bumps its version.
        /// It saves at once, so the file exists on disk before the module is registered and
        /// activated.
        /// </summary>
        public static IModuleLogic FileNew(FileNewOptions options)
        {
            var document = new Document(options.GridStep, options.Data, options.Data.MainChain)
            {
                Author = options.Author,
                Comment = options.Comment,
            };

            var page = new Page(document, options.PageWidth, options.PageHeight, string.Format(ZalbeVik.Module.Culture.Strings.PageDefaultName, 1));
            document.Pages.Add(page);

            var filepath = options.Filename;
            document.FullName = filepath;
            var storage = JsonStorage.CreateNew(filepath, Module.Shell.DialogService, TypeStoragePresentation.GetStoragePresentation(filepath));
            document.UpdateVersion();
            storage.Save(document);

            var module = new Module(storage, document, null);
            Module.modules.Add(module);

            module.Activate();

            return module;
        }

        /// <summary>
        /// Returns null for macro template files, for names without a known storage presentation,
        /// and when the storage cannot read a document. Device data is localized from the manifest
        /// only when that file exists.
        /// </summary>
        public static Module FileOpen(string filename)
        {
            if (TypeStoragePresentation.GetFileType(filename) == ProjectFilesType.MacroTemplFile)
                return null;

            var presentation = TypeStoragePresentation.GetStoragePresentation(filename);
            if (presentation == null)
                return null;

            var storage = JsonStorage.CreateExisting(filename, Module.Shell.DialogService, presentation);

            var document = storage.Open();
            if (document == null)
                return null;

            if (!string.IsNullOrEmpty(Module.Settings.ManifestFile) && File.Exists(Module.Settings.ManifestFile))
            {
                ManifestAction action = new ManifestAction(Module.Settings.ManifestFile);
                action.LocalizationProject(document.Data);
            }

            var module = new Module(storage, document, null);
            Module.modules.Add(module);

            module.Activate();

            return module;
        }

        /// <summary>
        /// Removes the tab from both this project's children and the global registry. Callers raise
        /// OnInternalClosed themselves.
        /// </summary>
        private void RemoveChildModule(Module module)
        {
            this.ChildModules.Remove(module);
            Module.modules.Remove(module);
        }

        /// <summary>
        /// Stencil modules cannot be closed here. Yes saves first and stays open if that save
        /// fails, No closes without saving, and Cancel aborts. A template tab only answers; its
        /// project removes it.
        /// </summary>
        public bool FileClose()
        {
            if (this.stencil != null)
                throw new NotSupportedException();

            if (this.Editor.IsModified)
            {
                var result = Module.Shell.DialogService.ShowMessage(string.Format(ZalbeVik.Module.Culture.Strings.SaveFileQuestion, this.storage.Title),
                    ShowBoxButton.YesNoCancel,
                    ShowBoxImage.Warning);

                if (result == ShowMessageResult.Yes && !FileSave())
                    return false;

                if (result == ShowMessageResult.Cancel)
                    return false;
            }

            if (this.IsMain)
            {
                this.CommDevice.Stop();

                this.StopDebuging();

                // Children close from the last one back. If one refuses, the project stays open
                // with its remaining children, while those already closed are gone.
                while (this.ChildModules.Count > 0)
                {
                    Module module = this.ChildModules[this.ChildModules.Count - 1];
                    if (module.FileClose())
                    {
                        if (module.OnInternalClosed != null) module.OnInternalClosed(this, new EventArgs());
                        this.RemoveChildModule(module);
                    }
                    else
                    {
                        return false;
                    }
                }

                // Closed after the template tabs, which save through it.
                this.storage.Close();
                Module.modules.Remove(this);
            }

            return true;
        }

        /// <summary>
        /// A template tab saves the whole project document through the shared storage, so saving
        /// any tab writes every template. Only a storage lock failure is logged and returns false.
        /// Other exceptions reach the caller, and Editor.Save is then not called.
        /// </summary>
        public bool FileSave()
        {
            if (this.stencil != null)
                throw new NotSupportedException();

            try
            {
                if (this.MainModule == null)
                {
                    this.document.UpdateVersion();
                    this.storage.Save(this.document);
                }
                else
                {
                    this.MainModule.document.UpdateVersion();
                    this.storage.Save(this.MainModule.document);
                }
            }
            catch (StorageFileNotLockedExeption ex)
            {
                LogService.Error(this, ex.Message, null);
                return false;
            }

            this.Editor.Save();
            return true;
        }

        public bool FileSaveCanExecute()
        {
            return this.Editor != null && this.Editor.IsModified;
        }

        public bool FileSaveAs()
        {
            // A template tab's copy is a copy of its project, as its Save saves the project.
            if (this.MainModule != null)
                return this.MainModule.FileSaveAs();

            var path = Module.Settings.SaveAsPath;
            var filename = Module.Shell.DialogService.SaveFile(path, string.Empty,
                string.Format(ZalbeVik.Module.Culture.Strings.AppFilesTemplate, Module.DIADEM_FILE_EXTENSION));

            if (string.IsNullOrEmpty(filename))
                return false;

            // On Windows the code does not ask before replacing. Elsewhere it asks first. In both
            // cases the existing file is deleted before the new storage is created.
            if (File.Exists(filename))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
                    Module.Shell.DialogService.ShowMessage(string.Format(ZalbeVik.Module.Culture.Strings.FileExistsQuestion, filename),
                    ShowBoxButton.YesNo, ShowBoxImage.Warning) != ShowMessageResult.Yes)
                    return false;

                try
                {
                    File.Delete(filename);
                }
                catch (Exception err)
                {
                    Module.Shell.DialogService.ShowMessage(err.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return false;
                }
            }

            Module.Settings.SaveAsPath = Path.GetDirectoryName(filename);

            //create a new file
            JsonStorage created;
            try
            {
                created = JsonStorage.CreateNew(filename, null, TypeStoragePresentation.GetStoragePresentation(filename));
            }
            catch (Exception err)
            {
                Module.Shell.DialogService.ShowMessage(err.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                return false;
            }
            // The copy is written with an empty UniqueId and a freshly updated VersionId.
            // Afterwards, or on failure, the open document gets its original ids back, so the
            // project in the editor keeps its identity.
            using (var storage = created)
            {
                var documentUniqueId = this.document.UniqueId;
                this.document.UniqueId = Guid.Empty;

                var documentVersionId = this.document.VersionId;
                this.document.UpdateVersion();

                //save the document into it
                try
                {
                    storage.SaveAs(this.document, filename);
                }
                catch (Exception err)
                {
                    this.document.UniqueId = documentUniqueId;
                    this.document.VersionId = documentVersionId;
                    Module.Shell.DialogService.ShowMessage(err.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return false;
                }

                //save locally the valid identifiers
                this.document.UniqueId = documentUniqueId;
                this.document.VersionId = documentVersionId;

                this.LogService.Info(this, string.Format(ZalbeVik.Module.Culture.Strings.ProjectSuccessSave, filename), null);
            }

            return true;
        }

        public void FilePageSetup()
        {
            throw new NotSupportedException();
        }

        public bool FilePageSetupCanExecute()
        {
            return true;
        }

        public void FilePrint()
        {
            throw new NotSupportedException();
        }

        public bool FilePrintCanExecute()
        {
            return true;
        }

        /// <summary>
        /// Takes the page as PNG from the editor. Only a .jpg extension, in any case, is re-encoded
        /// as JPEG at quality 80. Any other extension receives the PNG bytes unchanged.
        /// </summary>
        public void FileSavePageImage()
        {
            // Allow png & jpg by now
            string formats = string.Format("{0}|{1}|{2}|{3}",
                PNG_FORMAT_EXTENSION.ToUpper(), PNG_FORMAT_EXTENSION,
                JPG_FORMAT_EXTENSION.ToUpper(), JPG_FORMAT_EXTENSION);
            var path = Module.Settings.SavePageImagePath;
            var filename = Module.Shell.DialogService.SaveFile(path, string.Empty, formats);

            if (string.IsNullOrEmpty(filename))
                return;

            if (File.Exists(filename))
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
                    Module.Shell.DialogService.ShowMessage(string.Format(ZalbeVik.Module.Culture.Strings.FileExistsQuestion, filename),
                    ShowBoxButton.YesNo, ShowBoxImage.Warning) != ShowMessageResult.Yes)
                    return;

                try
                {
                    File.Delete(filename);
                }
                catch (Exception err)
                {
                    Module.Shell.DialogService.ShowMessage(err.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return;
                }
            }

            try
            {
                MemoryStream stream = this.Editor.GetPagePNGImage(this.docView.Drawbox);

                stream.Position = 0;

                SKEncodedImageFormat format = SKEncodedImageFormat.Png;
                // Compares the extension with a dot prefixed, so "photo.JPG" matches ".jpg" and
                // gets JPEG output.
                if (string.Equals(System.IO.Path.GetExtension(filename), String.Format(".{0}", Module.JPG_FORMAT_EXTENSION), StringComparison.OrdinalIgnoreCase))
                    format = SKEncodedImageFormat.Jpeg;

                if (format != SKEncodedImageFormat.Png)
                {
                    using (var bitmap = SKBitmap.Decode(stream.ToArray()))
                    using (var image = SKImage.FromBitmap(bitmap))
                    using (var data = image.Encode(format, 80))
                    {
                        // The PNG stream is replaced by the encoded JPEG and rewound, so the copy
                        // below writes the new bytes from their start.
                        stream = new MemoryStream();
                        data.SaveTo(stream);

                        stream.Position = 0;
                    }
                }

                using (var fileStream = File.Create(filename))
                {
                    stream.CopyTo(fileStream);

                    fileStream.Close();
                }

                // The folder is remembered only after a successful write. An error shows a message
                // and leaves the path unchanged.
                Module.Settings.SavePageImagePath = Path.GetDirectoryName(filename);
            }
            catch (Exception err)
            {
                Module.Shell.DialogService.ShowMessage(err.Message, ShowBoxButton.OK, ShowBoxImage.Error);
            }
        }

        public bool FileSavePageImageCanExecute()
        {
            return true;
        }

        public void EditUndo()
        {
            this.Editor.Undo(1);
        }

        /// <summary>
        /// Every edit command is blocked while a debugger is attached, so the document cannot
        /// change under a running session.
        /// </summary>
        public bool EditUndoCanExecute(int count = 1)
        {
            return this.DocDebuger == null && this.Editor.CanUndo(count);
        }

        public void EditRedo()
        {
            this.Editor.Redo(1);
        }

        public bool EditRedoCanExecute(int count = 1)
        {
            return this.DocDebuger == null && this.Editor.CanRedo(count);
        }

        public void EditCut()
        {
            var fragment = this.Editor.Cut();
            if (fragment != null)
            {
                Module.clipboard.Push(fragment);
            }
        }

        public bool EditCutCanExecute()
        {
            return this.DocDebuger == null && this.Editor.CutCanExecute;
        }

        public void EditCopy()
        {
            var fragment = this.Editor.Copy();
            if (fragment != null)
            {
                Module.clipboard.Push(fragment);
            }
        }

        public bool EditCopyCanExecute()
        {
            return this.DocDebuger == null && this.Editor.CopyCanExecute;
        }

        /// <summary>
        /// Pasting anchors the fragment at the top-left of the current selection, or at 0,0 without
        /// one, plus the clipboard offset. A fragment bound at X=100, a selection at X=40 and an
        /// offset of 10 give offsetX = 10 + (40 - 100) = -50.
        /// </summary>
        public void EditPaste()
        {
            double x = 0, y = 0;
            if (this.Editor.Selected.Count() > 0)
            {
                var rect = PageFragment.CalcBound(this.Editor.Selected.ToList());
                x = rect.X;
                y = rect.Y;
            }

            var frag = Module.clipboard.Pull(this.document.GridStep);
            int offsetX = Module.clipboard.Offset + (int)(x - frag.Bound.X);
            int offsetY = Module.clipboard.Offset + (int)(y - frag.Bound.Y);

            this.Editor.PasteWithOffset(frag, offsetX, offsetY);
            this.Editor.Paste(frag);
        }

        public bool EditPasteCanExecute()
        {
            return this.DocDebuger == null && Module.clipboard.Fragment != null;
        }

        public void EditDelete()
        {
            this.Editor.Delete();
        }

        public bool EditDeleteCanExecute()
        {
            return this.DocDebuger == null && this.Editor.DeleteCanExecute;
        }

        public void EditSelectAll()
        {
            this.Editor.SelectAll();
        }

        public bool EditSelectAllCanExecute()
        {
            return this.DocDebuger == null;
        }

        /// <summary>
        /// The drawbox mirror is restored in finally, so it happens whether the dialog is accepted,
        /// cancelled or throws. A null result leaves the page unchanged.
        /// </summary>
        public async void EditPage()
        {
            try
            {
                var dlg = new PagePropertiesDialog(this.Editor.ActivePage);
                var result = await dlg.ShowDialog<PagePropertiesDialogResult>(Shell.DialogService.Owner as Window);
                if (result != null)
                {
                    this.Editor.ChangePageProperties(result.PageName, result.PageWidth, result.PageHeight, result.SelectedGridStep);
                }
            }
            finally
            {
                docView.Drawbox.Render.RestoreMirror();
            }
        }

        public bool EditAddPageCanExecute()
        {
            return this.DocDebuger == null;
        }

        /// <summary>
        /// Asks for a stencil name and adds a stencil of that name to the selected book. A null
        /// result, from a cancelled dialog, adds nothing.
        /// </summary>
        public async void EditMoveToLibrary()
        {
            var viewmodel = new StencilNameViewModel();
            var window = new StencilNameDialog
            {
                DataContext = viewmodel
            };
            viewmodel.OnCloseWindow += window.OnCloseWindow;

            var result = await window.ShowDialog<string>(Shell.DialogService.Owner as Window);
            if (result != null)
                this.libViewModel.SelectedBook.AddStencil(result);
        }

        public bool EditMoveToLibraryCanExecute()
        {
            return this.Editor.CopyCanExecute && this.libViewModel.SelectedBook != null;
        }

        /// <summary>
        /// Builds the device dialog from three page view models and runs it modally. It spins a
        /// nested UI loop until the dialog closes, so this method returns only afterwards.
        /// </summary>
        public void DeviceControl()
        {
            var deviceInformViewModel = new DeviceInformViewModel(this.CommDevice);
            var deviceLoaderViewModel = new DeviceLoaderViewModel(this.CommDevice, this.document, this.Editor);
            var deviceLicenseViewModel = new DeviceLicenseViewModel(this.CommDevice, this.document, Module.Shell.DialogService);

            // Pages register before their container and deregister after it at the end, so the
            // container never sees an unregistered page.
            deviceInformViewModel.EventRegistry();
            deviceLoaderViewModel.EventRegistry();
            deviceLicenseViewModel.EventRegistry();

            var deviceViewModel = new DeviceViewModel(this.CommDevice, new IDeviceViewModel[]
            {
                deviceInformViewModel,
                deviceLoaderViewModel,
                deviceLicenseViewModel
            });

            deviceViewModel.EventRegistry();

            using (var sign = new CancellationTokenSource())
            {
                var window = new DeviceWindow()
                {
                    DataContext = deviceViewModel
                };
                window.deviceInformView.DataContext = deviceInformViewModel;
                window.deviceLoaderView.DataContext = deviceLoaderViewModel;
                window.deviceLicenseView.DataContext = deviceLicenseViewModel;

                // When the dialog finishes, on the UI context, the token is cancelled and the
                // nested MainLoop below returns.
                window.ShowDialog<bool>(Shell.DialogService.Owner as Window).ContinueWith(
                    t => sign.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());

                Avalonia.Threading.Dispatcher.UIThread.MainLoop(sign.Token);
            }

            // Reassigns the module's log service to the communicator after the dialog, before the
            // view models drop their event handlers.
            this.CommDevice.LogService = LogService;

            deviceViewModel.EventDeregistry();
            deviceInformViewModel.EventDeregistry();
            deviceLoaderViewModel.EventDeregistry();
            deviceLicenseViewModel.EventDeregistry();
        }

        public bool DeviceControlCanExecute()
        {
            return this.TypeCommunication is TypeCommunicationDevice;
        }

        /// <summary>
        /// Throws before any dialog opens when the manifest path is empty or missing. The
        /// converter's document factory builds empty documents that share this document's grid
        /// step, data and main chain.
        /// </summary>
        public async void VersionConvert()
        {
            if (string.IsNullOrEmpty(Module.Settings.ManifestFile))
                throw new Exception(ZalbeVik.Module.Culture.Strings.ManifestNoFileError);

            if (!File.Exists(Module.Settings.ManifestFile))
                throw new Exception(ZalbeVik.Module.Culture.Strings.ManifestErrorNotFind);

            var viewmodel = new VersionConverterViewModel(
                new ManifestAction(Module.Settings.ManifestFile),
                this.Editor,
                new MakeDocument(() => { return new Document(this.document.GridStep, this.document.Data, this.document.Data.MainChain); }),
                Module.Shell.DialogService,
                LogService);

            await new VersionConverter
            {
                DataContext = viewmodel
            }.ShowDialog(Shell.DialogService.Owner as Window);
        }

        public bool VersionConvertCanExecute()
        {
            return this.IsMain;
        }

        /// <summary>
        /// Only the project may switch connection type. With a simulator this is allowed when not
        /// debugging. With a device it is allowed only when the communicator state is Unactive. The
        /// &amp;&amp; pairs bind before the ||.
        /// </summary>
        public bool TypeCommunicationEnabled
        {
            get
            {
                return
                    (this.IsMain && (this.TypeCommunication is TypeCommunicationSimulator && this.DocDebuger == null
                        || (this.TypeCommunication is TypeCommunicationDevice && this.CommDevice.CommState == StateCommExsys.Unactive)));
            }
        }

        public TypeCommunication TypeCommunication
        {
            get { return this.typeCommunication; }
            // Setting the type refreshes the debug buttons, since the start methods choose Local
            // or Remote from it.
            set
            {
                this.typeCommunication = value;
                this.docViewModel.UpdateDebugControlState();
            }
        }

        private void DisableLibPanel()
        {
            this.OnPanelVisibleEvent?.Invoke(this, new PanelVisibleEventArgs(tabLibViewModel, false));
        }

        private void EnableLibPanel()
        {
            this.OnPanelVisibleEvent?.Invoke(this, new PanelVisibleEventArgs(tabLibViewModel, true));
        }

        private void DisableMacroTypePanel()
        {
            this.OnPanelVisibleEvent?.Invoke(this, new PanelVisibleEventArgs(tabMacroTypeViewModel, false));
        }

        private void EnableMacroTypePanel()
        {
            this.OnPanelVisibleEvent?.Invoke(this, new PanelVisibleEventArgs(tabMacroTypeViewModel, true));
        }

        /// <summary>
        /// When the communicator deactivates, any debug session is stopped so the editor leaves
        /// debug mode.
        /// </summary>
        private void DoCommunicatorEvent(object sender, CommunicatorEventArgs e)
        {
            if (e.Action == Models.EventCommExsys.Deactivate)
            {
                this.StopDebuging();
            }
        }

        /// <summary>
        /// Returns the backup copies that are old enough to delete, not the ones kept. It lists the
        /// files named after the project with a .v prefix in its folder, and keeps in the list only
        /// those whose single version match is at most VersionId minus LAST_APPLIED_VERSIONS. Files
        /// with no parsable version are dropped from the list and so survive.
        /// </summary>
        private List<String> GetLastProjectVersions()
        {
            string fileExt = TypeStoragePresentation.DIADEM_BAK_EXTENSION;

            List<String> storedFile = Directory.GetFiles(
                System.IO.Path.GetDirectoryName(Document.FullName),
                String.Format("{0}.v*{1}", System.IO.Path.GetFileNameWithoutExtension(Document.FullName), fileExt)
                ).ToList();

            Regex verRegx = new Regex(String.Format("[vV](?<ver>\\d+){0}$", fileExt));
            // The index advances only when an entry stays, because RemoveAt shifts the next entry
            // into slot i.
            for (int i = 0; i < storedFile.Count;)
            {
                MatchCollection matches = verRegx.Matches(storedFile[i]);

                bool mustDelete = true;
                UInt32 version;
                if (matches.Count == 1 && UInt32.TryParse(matches[0].Groups["ver"].Value, out version))
                {
                    if (version <= Document.VersionId - Module.LAST_APPLIED_VERSIONS)
                    {
                        mustDelete = false;
                    }
                }

                if (mustDelete)
                {
                    storedFile.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
            return storedFile;
        }

        /// <summary>
        /// Stores a copy of each project version applied to a device next to the project, named
        /// with that version. For Plant at version 12 this is Plant.v12 followed by the backup
        /// extension. Older copies are deleted first, and a delete error there is logged but does
        /// not stop the run.
        /// </summary>
        private void DoProjectApplyEvent(object sender, EventArgs args)
        {
            // The simulator's core applies each debugged project: that is no device version to keep.
            if (this.TypeCommunication is TypeCommunicationSimulator)
                return;
            LogService.Info(this, String.Format(ZalbeVik.Module.Culture.Strings.ProjectApplyInfo, Document.VersionId), null);
            string file_name = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Document.FullName),
                String.Format("{0}.v{1}{2}",
                System.IO.Path.GetFileNameWithoutExtension(Document.FullName),
                Document.VersionId,
                TypeStoragePresentation.DIADEM_BAK_EXTENSION));

            var storedFile = GetLastProjectVersions();
            foreach (string item in storedFile)
            {
                try
                {
                    System.IO.File.Delete(item);
                }
                catch (Exception err)
                {
                    LogService.Error(this, err.Message, null);
                }
            }

            // An existing copy of the same version is replaced. If it cannot be deleted, nothing
            // is written.
            if (System.IO.File.Exists(file_name))
            {
                try
                {
                    System.IO.File.Delete(file_name);
                }
                catch (Exception err)
                {
                    LogService.Error(this, err.Message, null);
                    return;
                }

            }

            //create a new file
            using (var storage = JsonStorage.CreateNew(file_name, null, TypeStoragePresentation.GetStoragePresentation(file_name)))
            {
                //save the document into it
                try
                {
                    storage.SaveAs(Document, file_name);
                }
                catch (Exception err)
                {
                    LogService.Error(this, err.Message, null);
                    return;
                }
                this.LogService.Info(this, String.Format(ZalbeVik.Module.Culture.Strings.AppliedProjectSaveInfo, file_name), null);
            }
        }



        public void EventCommunicatorRegistry(EventHandler<CommunicatorEventArgs> eventHandler)
        {
            this.CommDevice.OnCommunicatorEvent += eventHandler;
        }

        public void EventCommunicatorDeregistry(EventHandler<CommunicatorEventArgs> eventHandler)
        {
            this.CommDevice.OnCommunicatorEvent -= eventHandler;
        }

        /// <summary>
        /// Raised with the tab objects from Initialize, so the shell can show or hide the library
        /// and macro-type panels.
        /// </summary>
        private event EventHandler<PanelVisibleEventArgs> OnPanelVisibleEvent;
        private event EventHandler OnLogPanelVisibleEvent;

        /// <summary>
        /// Any log entry of the watched type asks the shell, with null arguments, to bring the log
        /// panel into view.
        /// </summary>
        private void DoLogTypeAction(object sender, LogEventArgs e)
        {
            this.OnLogPanelVisibleEvent?.Invoke(this, null);
        }

        public event EventHandler<int> OnScaleChanged;

        public void EventPanelVisibleRegistry(EventHandler<PanelVisibleEventArgs> eventHandler)
        {
            this.OnPanelVisibleEvent += eventHandler;
        }

        public void EventPanelVisibleDeregistry(EventHandler<PanelVisibleEventArgs> eventHandler)
        {
            this.OnPanelVisibleEvent -= eventHandler;
        }

        public void EventLogVisibleRegistry(EventHandler eventHandler)
        {
            this.OnLogPanelVisibleEvent += eventHandler;
        }

        public void EventLogVisibleDeregistry(EventHandler eventHandler)
        {
            this.OnLogPanelVisibleEvent -= eventHandler;
        }

        public bool IsMain
        {
            get { return this.MainModule == null; }
        }

        /// <summary>
        /// While debugging, the macro tag selected in the debugger counts. Otherwise the editor's
        /// selection counts.
        /// </summary>
        private TemplMacroTagType SelectedDocMacroType()
        {
            return this.DocDebuger == null ? this.Editor.MacroTagSelected() : this.DocDebuger.MacroTagSelected();
        }

        public bool IsDocMacroSelect
        {
            get { return SelectedDocMacroType() != null; }
        }

        /// <summary>
        /// The editor builds the template. The new tab, if any, arrives through OnMacroDocumentAdd
        /// in DoMacroDocumentAdd.
        /// </summary>
        public void CreateMacroTemplate()
        {
            this.Editor.CreateMacroDocument(this);
        }

        /// <summary>
        /// The library belongs to the project, so its book list is refreshed on the project and on
        /// each of its template tabs, whichever module triggered it.
        /// </summary>
        private void UpdateLibraryView()
        {
            var module = this.IsMain ? this : this.MainModule;
            module.libViewModel.UpdateBookList();
            module.ChildModules.ForEach(a => a.libViewModel.UpdateBookList());
        }

        private TypeCommunication typeCommunication = null;

        public bool IsLockPassword()
        {
            return !string.IsNullOrEmpty(this.Document.LockPassword);
        }

        /// <summary>
        /// Hashes the password as BinaryWriter writes it, with a length prefix before the UTF-8
        /// bytes, using SHA-256. The result is BitConverter text: uppercase hex pairs joined by
        /// hyphens. Both stored and entered passwords go through this, so comparisons work on equal
        /// text.
        /// </summary>
        private String ComputePasswordHash(String srcPassword)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(srcPassword);
            stream.Position = 0;

            SHA256 sha256 = new SHA256CryptoServiceProvider();
            byte[] hashBytes = sha256.ComputeHash(stream);

            return BitConverter.ToString(hashBytes);
        }

        /// <summary>
        /// Runs the new-password dialog modally through a nested UI loop, like DeviceControl. Only
        /// a true dialog result stores the hash of the entered password on the document through the
        /// editor.
        /// </summary>
        public void SetLockPassword()
        {
            MacroTypePasswordViewModel vm = new MacroTypePasswordViewModel();

            bool result = false;
            using (var sign = new CancellationTokenSource())
            {
                new MacroTypeNewPasswordDialog(Shell.DialogService) { DataContext = vm }.ShowDialog<bool>(Shell.DialogService.Owner as Window).ContinueWith(t =>
                {
                    result = t.Result;
                    sign.Cancel();
                }, TaskScheduler.FromCurrentSynchronizationContext()
                );

                Avalonia.Threading.Dispatcher.UIThread.MainLoop(sign.Token);
            }


            if (result)
                this.Editor.SetDocumentLockPassword(ComputePasswordHash(vm.Password));
        }

        /// <summary>
        /// After confirmation the lock is set to the empty string, which IsLockPassword reads as no
        /// lock.
        /// </summary>
        public void ResetLockPassword()
        {
            if (Shell.DialogService.ShowMessage(Culture.Strings.MessageWarningResetLockPassword, ShowBoxButton.YesNo, ShowBoxImage.Warning) == ShowMessageResult.Yes)
                this.Editor.SetDocumentLockPassword(string.Empty);
        }

        /// <summary>
        /// A template without a lock is always accessible. A cancelled dialog denies access
        /// silently. A wrong password shows an error and denies access. The hash must equal the
        /// template's lock or BAK_LOCK_PASSWORD_HASH.
        /// </summary>
        private async Task<bool> CheckAccessToMacroDoc(Document macroDoc)
        {
            if (!string.IsNullOrEmpty(macroDoc.LockPassword))
            {
                MacroTypePasswordViewModel vm = new MacroTypePasswordViewModel();

                MacroTypePasswordDialog dialog = new MacroTypePasswordDialog() { DataContext = vm };
                if (await dialog.ShowDialog<bool>(Shell.DialogService.Owner as Window) == false)
                    return false;

                String hash = ComputePasswordHash(vm.Password);

                if (!hash.Equals(macroDoc.LockPassword) && !hash.Equals(BAK_LOCK_PASSWORD_HASH))
                {
                    Shell.DialogService.ShowMessage(Culture.Strings.MacroDocPasswordError, ShowBoxButton.OK, ShowBoxImage.Error);
                    return false;
                }
            }

            return true;
        }

        private async void OpenMacroTemplate(TemplMacroTagType macroType)
        {
            //SearchModule
            //First checks the file where the macroType is defined (module and libraries, also used in clipboard)
            //Then main module macroTypes which is used without library connection
            var main_module = this.IsMain ? this : this.MainModule;

            var mac_module = main_module.ChildModules.Find((a) => { return a.document.Chain.MacroTagType == macroType; });
            if (mac_module != null)
            {
                // A tab that already exists asks for the password only when the shell has not
                // loaded it. A loaded tab is simply brought forward.
                if (!Module.Shell.IsLoadedModule(mac_module) && !await CheckAccessToMacroDoc(mac_module.Document))
                    return;

                Module.Shell.ActiveModule(mac_module);
            }
            else
            {
                var macroDoc = main_module.Document.MacroTemplDocuments.Find(a => a.Chain.MacroTagType == macroType);
                if (macroDoc != null)
                {
                    if (!await CheckAccessToMacroDoc(macroDoc))
                        return;

                    // The label becomes the tab's FullName, which GetDocumTille shows after the
                    // project title.
                    macroDoc.FullName = macroType.Label;
                    macroDoc.RestoreOnLoad();

                    // The new tab shares the project's storage and gets the project as its main
                    // module, so saving it writes the project.
                    var module = new Module(main_module.Storage, macroDoc, null, main_module);
                    Module.modules.Add(module);

                    module.Activate();

                    Module.Shell.LoadModule(module);
                    main_module.ChildModules.Add(module);

                    // A tab opened during a session joins it with the same type and mode. Being a
                    // child, it only starts virtually.
                    if (DocDebuger != null)
                        module.StartDebuging(this.DocDebuger.Type, DocDebuger.Mode);
                }
            }
        }

        /// <summary>
        /// OpenMacroTemplate runs as async void, so this returns before any password dialog has
        /// been answered.
        /// </summary>
        public void OpenDocMacroTemplate()
        {
            var macroType = SelectedDocMacroType();
            if (macroType == null)
                return;

            OpenMacroTemplate(macroType);
        }

        public void OpenModMacroTemplate()
        {
            if (this.macroTypeViewModel.SelectedMacroType != null)
                OpenMacroTemplate(this.macroTypeViewModel.SelectedMacroType.MacroType);
        }

        public void DeleteMacroTemplate()
        {
            if (this.macroTypeViewModel.SelectedMacroType != null)
                Editor.DeleteMacroDocument(this, this.macroTypeViewModel.SelectedMacroType.MacroType);
        }

        /// <summary>
        /// Shows information for the macro type currently selected in the macro-type panel.
        /// </summary>
        public async void InfoMacroTemplate()
        {
            var viewmodel = new MacroTypeInfoViewModel(this, this.macroTypeViewModel.SelectedMacroType.MacroType);

            var window = new MacroTypeInfoView
            {
                DataContext = viewmodel
            };

            viewmodel.OnCloseWindow += window.OnCloseWindow;
            await window.ShowDialog(Shell.DialogService.Owner as Window);
        }

        public void UpdateMacroTypeLists()
        {
            this.unitViewModel.UpdateUnitTypeList();
            macroTypeViewModel.UpdateMacroTypesList();
        }

        /// <summary>
        /// The editor may or may not supply a module for the new template. Lists are refreshed and
        /// the new type is shown in any case.
        /// </summary>
        private void DoMacroDocumentAdd(object sender, MacroDocumentEventArgs e)
        {
            if (e.MacroModule != null)
            {
                Module.modules.Add(e.MacroModule);
                ChildModules.Add(e.MacroModule);
            }

            this.unitViewModel.UpdateUnitTypeList();
            this.macroTypeViewModel.UpdateMacroTypesList();
            this.macroTypeViewModel.ShowMacroType(e.MacroType);
        }

        /// <summary>
        /// The tab of the deleted type is removed from the lists first. OnInternalClosed then lets
        /// the shell close it.
        /// </summary>
        private void DoMacroDocumentDel(object sender, MacroDocumentEventArgs e)
        {
            var macroModule = this.ChildModules.Find(a => a.Document.Chain.MacroTagType.Equals(e.MacroType));

            if (macroModule != null)
            {
                this.RemoveChildModule(macroModule);
                if (macroModule.OnInternalClosed != null) macroModule.OnInternalClosed(this, new EventArgs());
            }

            this.unitViewModel.UpdateUnitTypeList();
            this.macroTypeViewModel.UpdateMacroTypesList();
        }

        /// <summary>
        /// A type counts as used when any library stencil holds a packed tag of that unit type, or
        /// when the editor reports a use in the document.
        /// </summary>
        public bool IsMacroTypeUsed(TemplMacroTagType macroTagType)
        {
            foreach (Book b in this.Document.Library.books)
            {
                foreach (Stencil s in b.stencils)
                {
                    foreach (var shape in s.Page.Shapes)
                    {
                        if (shape.Data is PackedTag && (shape.Data as PackedTag).UnitType.Equals(macroTagType))
                            return true;
                    }
                }
            }

            return Editor.IsMacroTypeUsed(macroTagType);
        }

        /// <summary>
        /// Rejects a label already held by any template tag type, ignoring case. That includes the
        /// type itself, so renaming Mixer to mixer is refused. The label must also pass the label
        /// rule. The rename goes through the editor as a command, whose callback updates the views.
        /// </summary>
        public void RenameMacroTemplateLabel(TemplMacroTagType macroTagType, String newLabel)
        {
            if (document.Data.Template.TemplTagTypes.Find(a => a.Label.Equals(newLabel, StringComparison.OrdinalIgnoreCase)) != null)
            {
                LogService.Error(this, String.Format(ZalbeVik.Module.Culture.Strings.LabelTypeExists, newLabel), null);
                return;
            }

            if (!CommonEntity.IsAllowOnRuleLabel(newLabel))
            {
                LogService.Error(this, String.Format(ZalbeVik.Module.Culture.Strings.LabelTypeNotValid, newLabel), null);
                return;
            }
            var command = MacroTemplCmdCreator.ChangeLabelMacroType(
                this, macroTagType, newLabel,
                String.Format(ZalbeVik.Module.Culture.Strings.CmdChangeMacroTypeLabel, macroTagType.Label, newLabel),
                this.DoMacroTypeLabelUpdate);
            this.Editor.PushCommand(command);
        }

        /// <summary>
        /// Name uniqueness is checked the same way as labels, ignoring case and including the type
        /// itself, but no naming rule is applied.
        /// </summary>
        public void RenameMacroTemplateName(TemplMacroTagType macroTagType, String newName)
        {
            if (document.Data.Template.TemplTagTypes.Find(a => a.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)) != null)
            {
                LogService.Error(this, String.Format(ZalbeVik.Module.Culture.Strings.NameTypeExistsError, newName), null);
                return;
            }

            var command = MacroTemplCmdCreator.ChangeNameMacroType(
                this, macroTagType, newName,
                String.Format(ZalbeVik.Module.Culture.Strings.CmdChangeMacroTypeName, macroTagType.Name, newName),
                this.DoMacroTypeNameUpdate);
            this.Editor.PushCommand(command);
        }

        /// <summary>
        /// Runs from the rename command. It updates the panels, retitles the first template tab of
        /// that type, and copies the new label into every packed tag of that type in the library's
        /// stencils.
        /// </summary>
        private void DoMacroTypeLabelUpdate(object sender, MacroTypeLabelEventArgs e)
        {
            this.macroTypeViewModel.UpdateMacroType(e.MacroType);
            this.unitViewModel.UpdateTagTypeAttributes(e.MacroType);

            foreach (Module module in this.ChildModules)
            {
                if (module.document.Chain.MacroTagType.Equals(e.MacroType))
                {
                    module.document.FullName = e.MacroType.Label;
                    Module.Shell.UpdateTitleModule(module);
                    break;
                }
            }

            foreach (Book b in this.Document.Library.books)
            {
                foreach (Stencil s in b.stencils)
                {
                    foreach (var shape in s.Page.Shapes)
                    {
                        var shapeData = shape.Data as PackedTag;
                        if (shapeData != null && shapeData.UnitType.Equals(e.MacroType))
                        {
                            shapeData.Label = e.MacroType.Label;
                        }
                    }
                }
            }
        }
        private void DoMacroTypeNameUpdate(object sender, MacroTypeNameEventArgs e)
        {
            this.unitViewModel.UpdateUnitTypeList();
            this.macroTypeViewModel.UpdateMacroType(e.MacroType);
            this.unitViewModel.UpdateTagTypeAttributes(e.MacroType);
        }

        /// <summary>
        /// Unlike Activate, which rebinds the shared panels, this only forwards the activation to
        /// the document view.
        /// </summary>
        public void Activated()
        {
            this.docView.Activated();
        }

        public void Deactivated()
        {
            this.docView.Deactivated();
        }
    }
}
