/*
 * Coordinates the main window. It keeps the list of open modules and tracks which one is current.
 * Setting Current unhooks the old module's event handlers and deactivates it, then activates the
 * new one and hooks its handlers, restoring that module's left tab. AddView files each hosted
 * panel into the left, right or bottom list and makes it that side's current panel. SyncView
 * switches between the portal view and the project view as modules open and close, and drives
 * project-info state through Module.Module. The menu and shortcut commands forward to the current
 * module, and each one's enabled state comes from a PropertyBool built over a predicate.
 */
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using IxmeDex.Core;
using ZalbeVik.Culture;
using ZalbeVik.Reactive;
using ZalbeVik.Module.Models;
using ZalbeVik.Module;

namespace ZalbeVik.ViewModels
{
    /// <summary>
    /// Bound as the window's data context and passed to each ModuleViewModel as its shell in
    /// LoadModule. All per-module state is reached through the Current property.
    /// </summary>
    public class MainWindowViewModel : ViewModel, IShell
    {
        /// <summary>
        /// Raised only by the Exit command; if no handler is attached, that command does nothing.
        /// </summary>
        public event EventHandler RequestClose;

        /// <summary>
        /// Backing field for Current. The menu command lambdas read it directly, and it behaves the
        /// same as reading the property.
        /// </summary>
        ModuleViewModel current;
        PanelViewModel currentLeftPanel;
        PanelViewModel currentRightPanel;
        PanelViewModel currentBottomPanel;

        /// <summary>
        /// Cache for BackCommand, so that the command is built only once.
        /// </summary>
        ReactiveCommand<Unit, Unit> backCommand;

        public IDialogService DialogService { get; }

        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Open modules, in the order they were loaded. A module counts as loaded when some item's
        /// Module is the same reference as the one asked for.
        /// </summary>
        public ObservableCollection<ModuleViewModel> Modules { get; private set; } = new ObservableCollection<ModuleViewModel>();

        public ObservableCollection<PanelViewModel> LeftPanels { get; private set; } = new ObservableCollection<PanelViewModel>();
        public ObservableCollection<PanelViewModel> RightPanels { get; private set; } = new ObservableCollection<PanelViewModel>();
        public ObservableCollection<PanelViewModel> BottomPanels { get; private set; } = new ObservableCollection<PanelViewModel>();
        /// <summary>
        /// Holds every panel added through AddView, whatever its side, including any side that no
        /// case in AddView handles.
        /// </summary>
        public ObservableCollection<PanelViewModel> Views { get; private set; } = new ObservableCollection<PanelViewModel>();

        /// <summary>
        /// Starts as the bare application title and gets the file path appended once a module
        /// loads.
        /// </summary>
        string mainTitle = AppStrings.ApplicationTitle;

        /// <summary>
        /// Fails fast on a null dialog service. The communication list is filled here, before any
        /// module can load, because LoadModule reads its first entry.
        /// </summary>
        public MainWindowViewModel(IDialogService dialogService)
        {
            this.DialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            // The order matters: LoadModule gives each new module index 0, so the simulator entry
            // is the default.
            TypeCommunicationList = new ObservableCollection<TypeCommunication> { new TypeCommunicationSimulator(), new TypeCommunicationDevice() };
        }

       
        public string MainTitle
        {
            get
            {
                return mainTitle;
            }

            set
            {
                mainTitle = value;
                // Only the title changes here; the notification lets the window caption rebind.
                OnPropertyChanged("MainTitle");
            }
        }

        public ModuleViewModel Current
        {
            get
            {
                return current;
            }
            set
            {
                // Before switching, the outgoing module's selected left tab is stored on its
                // ModuleViewModel, so switching back to it later restores that tab.
                if (current != null)
                {
                    current.CurrentLeftPanel = CurrentLeftPanel;
                    // Handlers are removed before Deactivate, so events the module raises while
                    // deactivating no longer reach this view model.
                    if (current.Module is IModuleLogic oldModule)
                    {
                        oldModule.EventCommunicatorDeregistry(DoCommunicatorAction);
                        oldModule.EventPanelVisibleDeregistry(DoTabPanelVisible);
                        oldModule.EventLogVisibleDeregistry(DoLogShowAction);
                        oldModule.Deactivate();
                    }

                    // Scale handling is unhooked for any module, whether or not it implements
                    // IModuleLogic.
                    current.Module.OnScaleChanged -= Module_OnScaleChanged;
                }

                // When the new value is null, the old module is detached. In that case only
                // ProjectInfo is notified below; Current, the communication controls and the scale
                // are not.
                current = value;

                if (current != null)
                {
                    // The panel and log handlers are attached before Activate, so they see any
                    // such events Activate raises. The communicator handler is attached only
                    // afterwards.
                    if (current.Module is IModuleLogic newModule)
                    {
                        newModule.EventPanelVisibleRegistry(DoTabPanelVisible);
                        newModule.EventLogVisibleRegistry(DoLogShowAction);
                        newModule.Activate();
                        newModule.EventCommunicatorRegistry(DoCommunicatorAction);
                    }

                    // A module that was current before gets back the left tab it had. A module
                    // seen for the first time gets the first left panel, so at least one left
                    // panel must exist, or indexing LeftPanels[0] throws.
                    if (current.CurrentLeftPanel != null)
                    {
                        CurrentLeftPanel = current.CurrentLeftPanel;
                    }
                    else
                    {
                        CurrentLeftPanel = LeftPanels[0];
                    }

                    // Raised after CurrentLeftPanel is set, so bindings to Current observe the
                    // matching left tab.
                    OnPropertyChanged("Current");

                    UpdateCommunicationControls();

                    // Hooked after the unhook of the previous module above. The following line
                    // forces an initial refresh, because the setter of ScaleValue ignores its
                    // value and only raises a notification.
                    current.Module.OnScaleChanged += Module_OnScaleChanged;
                    ScaleValue = current.Module.Scale.ToString();
                }

                // Raised in every case, including when Current becomes null, so the project info
                // text clears.
                OnPropertyChanged("ProjectInfo");
            }
        }

        /// <summary>
        /// The getter of ScaleValue rereads Current.Module.Scale, so this assignment only serves to
        /// raise the notification; the event argument isn't stored.
        /// </summary>
        void Module_OnScaleChanged(object sender, int e)
        {
            ScaleValue = e.ToString();
        }

        public PanelViewModel CurrentLeftPanel
        {
            get
            {
                return currentLeftPanel;
            }
            set
            {
                currentLeftPanel = value;
                OnPropertyChanged("CurrentLeftPanel");
            }
        }

        public PanelViewModel CurrentRightPanel
        {
            get
            {
                return currentRightPanel;
            }
            set
            {
                currentRightPanel = value;
                OnPropertyChanged("CurrentRightPanel");
            }
        }

        public PanelViewModel CurrentBottomPanel
        {
            get
            {
                return currentBottomPanel;
            }
            set
            {
                currentBottomPanel = value;
                OnPropertyChanged("CurrentBottomPanel");
            }
        }

        /// <summary>
        /// Computed from Modules.Count on every read. The private setter only raises the
        /// notification, which is why SyncView assigns it after the collection changes.
        /// </summary>
        public bool HasModules
        {
            get
            {
                return Modules.Count > 0;
            }
            private set
            {
                OnPropertyChanged("HasModules");
            }
        }

        bool isPortalView = true;

        /// <summary>
        /// Always the inverse of IsPortalView. Notifications for it are raised by the IsPortalView
        /// setter.
        /// </summary>
        public bool IsProjectView
        {
            get
            {
                return !isPortalView;
            }
            private set
            {
                isPortalView = !(IsPortalView);
            }
        }

        /// <summary>
        /// When true, the portal (project management) view is shown instead of the module tabs. It
        /// starts true before any module loads.
        /// </summary>
        public bool IsPortalView
        {
            get
            {
                return isPortalView;
            }
            private set
            {
                isPortalView = value;
                OnPropertyChanged("IsPortalView");
                OnPropertyChanged("IsProjectView");
            }
        }

        /// <summary>
        /// Built lazily on first read and then reused. It returns to the project view, and it stays
        /// enabled only while PropertyBool reports at least one open module.
        /// </summary>
        public ReactiveCommand<Unit, Unit> BackCommand => backCommand ?? (backCommand = ReactiveCommand.Create(() => {
            IsPortalView = false;
        }, new PropertyBool(this, a => Modules.Count > 0).WhenAnyValue(x => x.IsTrue)));

        /// <summary>
        /// Saves every open module in list order, whether or not FileSaveCanExecute would allow it.
        /// </summary>
        void SaveAll()
        {
            foreach (ModuleViewModel item in Modules)
            {
                item.Module.FileSave();
            }
        }

        /// <summary>
        /// Closes only the modules whose IModuleLogic.IsMain is true, and stops at the first one
        /// whose FileClose refuses. Modules closed before that point stay removed.
        /// </summary>
        public bool CanCloseAll()
        {
            var i = 0;
            // The loop walks by index so that items can be removed during the walk. A removal
            // shifts the next item into slot i, so i advances only when the item is kept. For
            // example, with [A main, B, C main], A is removed to give [B, C] with i at 0; B is
            // kept and i becomes 1; C is removed, leaving [B], and the method returns true.
            while (i < Modules.Count)
            {
                var item = Modules[i];

                // Modules that aren't IModuleLogic, or whose IsMain is false, are skipped and
                // never closed.
                if (item.Module is IModuleLogic module && module.IsMain)
                {
                    if (!item.Module.FileClose())
                    {
                        return false;
                    }

                    // Removal here skips ModuleClosed and SyncView, so Current, the title and the
                    // portal state are left as they were.
                    Modules.Remove(item);
                }
                else
                {
                    i++;
                }
            }

            return true;
        }

        /// <summary>
        /// Removing a module that isn't in the list changes nothing, but SyncView still runs.
        /// </summary>
        public void ModuleClosed(ModuleViewModel moduleViewModel)
        {
            Modules.Remove(moduleViewModel);

            // SyncView runs after the removal, so HasModules and the portal switch see the new
            // count.
            SyncView();

            // The title falls back to the bare application title only when no module remains.
            // Otherwise it keeps the closed module's path until another module sets it.
            if (Modules.Count == 0)
            {
                MainTitle = GetMainTitle(null);
            }
        }

        /// <summary>
        /// Wraps the view in a new PanelViewModel, adds it to its side's list, and makes it that
        /// side's current tab. The wrapper is returned as object, and DoTabPanelVisible later casts
        /// it back from e.TabPanel.
        /// </summary>
        public object AddView(IView view, RegionSide side)
        {
            var panelView = new PanelViewModel(view);
            switch (side)
            {
                // Each case raises the matching *PanelVisible notification, because those
                // properties are computed from the list counts.
                case RegionSide.Left:
                    LeftPanels.Add(panelView);
                    OnPropertyChanged("LeftPanelVisible");
                    CurrentLeftPanel = panelView;
                    break;
                case RegionSide.Right:
                    RightPanels.Add(panelView);
                    OnPropertyChanged("RightPanelVisible");
                    CurrentRightPanel = panelView;
                    break;
                case RegionSide.Bottom:
                    BottomPanels.Add(panelView);
                    OnPropertyChanged("BottomPanelVisible");
                    CurrentBottomPanel = panelView;
                    break;
            }
            // Reached for every side, including sides no case handles; those panels end up only in
            // Views.
            Views.Add(panelView);
            return panelView;
        }

        public bool LeftPanelVisible
        {
            get
            {
                return LeftPanels.Count > 0;
            }
        }

        public bool RightPanelVisible
        {
            get
            {
                return RightPanels.Count > 0;
            }
        }

        public bool BottomPanelVisible
        {
            get
            {
                return BottomPanels.Count > 0;
            }
        }

        /// <summary>
        /// Does nothing when no module is current. The communication bindings then keep their last
        /// values until the next refresh.
        /// </summary>
        void UpdateCommunicationControls()
        {
            if (Current != null)
            {
                OnPropertyChanged("TypeCommunicationEnabled");
                OnPropertyChanged("SelectedTypeCommunication");
            }
        }

        /// <summary>
        /// A null module is ignored. No duplicate check is made here; ActiveModule does that before
        /// calling in.
        /// </summary>
        public void LoadModule(IModule module)
        {
            if (module != null)
            {
                var moduleView = new ModuleViewModel(module, this);
                // The title is set from the module's FullFilePath before the module becomes
                // current.
                MainTitle = GetMainTitle(module);
                Modules.Add(moduleView);
                // Assigning Current activates the module and hooks its events. It requires
                // LeftPanels to have at least one entry.
                Current = moduleView;
                // Runs after the Add, so HasModules is true and project info is enabled.
                SyncView();
                // Leaves the portal view, which raises both the portal and the project
                // notifications.
                IsPortalView = false;
                // Every newly loaded IModuleLogic is given the first communication type,
                // overriding any type it already had.
                if (Current.Module is IModuleLogic trackedModule)
                {
                    // Start track Module
                    trackedModule.TypeCommunication = TypeCommunicationList[0];
                }
                // A second refresh is needed because the one inside the Current setter ran before
                // TypeCommunication was assigned.
                UpdateCommunicationControls();

            }
        }


        /// <summary>
        /// Switches to the module if it is already open, and loads it otherwise. The switch path
        /// leaves MainTitle and IsPortalView unchanged.
        /// </summary>
        public void ActiveModule(IModule module)
        {
            if (module != null)
            {
                bool bFound = false;

                // βρες αν το module έχει ήδη ανοιχτεί ώστε να εμφανιστεί (module != null)
                foreach (var item in Modules)
                {
                    // Modules are matched by reference, so a different instance for the same file
                    // counts as not loaded.
                    if (item.Module == module)
                    {
                        Current = item;
                        bFound = true;
                        break;
                    }
                }

                // The check runs only after the whole list has been scanned, so a module is never
                // loaded twice by this method.
                if (!bFound)
                {
                    LoadModule(module);
                }
            }
        }

        /// <summary>
        /// Ενημερώνει αν έχει ανοίξει ένα module για αποφυγή διπλού ανοίγματος
        /// </summary>
        /// <param name="module"></param>
        public bool IsLoadedModule(IModule module)
        {
            // Returns false for null, just as for a module that isn't open. The match is by
            // reference.
            bool bFound = false;
            if (module != null)
            {
                // βρες αν το module έχει ήδη ανοιχτεί ώστε να εμφανιστεί.
                foreach (var item in Modules)
                {
                    if (item.Module == module)
                    {
                        bFound = true;
                        break;
                    }
                }
            }
            return bFound;
        }


        /// <summary>
        /// Ενημερώνει τίτλο στα open tab
        /// </summary>
        /// <param name="module"></param>
        public void UpdateTitleModule(IModule module)
        {
            // Only the first matching tab is updated, and a module that isn't open is ignored.
            if (module != null)
            {
                // βρες αν το module έχει ανοιχτεί ενημέρωσε τον τίτλο.
                foreach (var item in Modules)
                {
                    if (item.Module == module)
                    {
                        item.UpdateTitle();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the view state consistent with the module count. It must run after each change to
        /// Modules.
        /// </summary>
        void SyncView()
        {
            HasModules = Modules.Count > 0;

            // With no modules left, the portal view is shown, project info is disabled, and the
            // project opening flow starts again through Module.Module.
            if (!HasModules)
            {
                IsPortalView = true;
                Module.Module.DisableProjectInfo();
                Module.Module.OpenProject();
            }
            else
            {
                // This runs on every sync while modules are open, not only on the first load.
                Module.Module.EnableProjectInfo();
            }
        }

        public void SaveSettings()
        {
            Settings.Save();
        }

        /// <summary>
        /// False when no module is current, and also when the current module doesn't implement
        /// IModuleLogic.
        /// </summary>
        public bool TypeCommunicationEnabled
        {
            get
            {
                if (Current == null)
                {
                    return false;
                }
                else
                {
                    return Current.Module is IModuleLogic trackedModule && trackedModule.TypeCommunicationEnabled;
                }
            }
        }

        /// <summary>
        /// The choices offered in the options menu. LoadModule assigns index 0 to each new module,
        /// so the list must not be empty.
        /// </summary>
        public ObservableCollection<TypeCommunication> TypeCommunicationList { get; set; }

        //  Option Menu
        public TypeCommunication SelectedTypeCommunication
        {
            // The selection lives on the current module, not in this view model, so switching
            // modules changes the reported value. It is null when there is no IModuleLogic module.
            get
            {
                TypeCommunication selectedTypeCommunication = null;
                if (Current?.Module is IModuleLogic trackedModule)
                {
                    selectedTypeCommunication = trackedModule.TypeCommunication;
                }
                return selectedTypeCommunication;
            }
            // A value set while no IModuleLogic module is current is dropped.
            set
            {
                if (Current != null)
                {
                    if (Current.Module is IModuleLogic trackedModule)
                    {
                        trackedModule.TypeCommunication = value;
                    }
                }
            }
        }

        /// <summary>
        /// Only refreshes the bindings; the event arguments aren't read.
        /// </summary>
        void DoCommunicatorAction(object sender, CommunicatorEventArgs e)
        {
            UpdateCommunicationControls();
        }

        int bottomPanelHeight;
        /// <summary>
        /// The minimum height restored by DoLogShowAction. The height itself starts at 0 until the
        /// view sets it.
        /// </summary>
        private const int BottomPanelHeightDefault = 200;

        /// <summary>
        /// Set by the view and by DoLogShowAction. No range check is made here.
        /// </summary>
        public int BottomPanelHeight
        {
            get
            {
                return bottomPanelHeight;
            }
            set
            {
                bottomPanelHeight = value;
                OnPropertyChanged("BottomPanelHeight");
            }
        }

        /// <summary>
        /// Like bottomPanelHeight, these start at 0 and hold whatever the view assigns.
        /// </summary>
        int leftPanelWidth;
        int rightPanelWidth;

        public int LeftPanelWidth
        {
            get
            {
                return leftPanelWidth;
            }
            set
            {
                leftPanelWidth = value;
                OnPropertyChanged("LeftPanelWidth");
            }
        }

        public int RightPanelWidth
        {
            get
            {
                return rightPanelWidth;
            }
            set
            {
                rightPanelWidth = value;
                OnPropertyChanged("RightPanelWidth");
            }
        }

        /// <summary>
        /// Grows the bottom panel only when it is shorter than the default. For example, 50 becomes
        /// 200, while 300 stays 300.
        /// </summary>
        void DoLogShowAction(object sender, EventArgs e)
        {
            if (BottomPanelHeight < BottomPanelHeightDefault)
            {
                BottomPanelHeight = BottomPanelHeightDefault;
            }
        }

        /// <summary>
        /// Updates the title when the sender is a module, then handles tab visibility for left-side
        /// panels only. Right-side and bottom events change nothing but the title.
        /// </summary>
        void DoTabPanelVisible(object sender, PanelVisibleEventArgs e)
        {
            // Η καρτέλα είναι panel
            if (sender is IModule)
            {
                // The title is refreshed on every visibility event raised by a module, whatever
                // the side.
                MainTitle = GetMainTitle(sender as IModule);
            }

            // Before a tab is hidden, selection moves to the first left panel, so the tab being
            // hidden isn't left selected. This also requires LeftPanels to have at least one
            // entry.
            if (e.Side == RegionSide.Left)
            {
                if (!(e.Visible))
                {
                    // Εμφάνιση "Διαχείριση Έργων" panel
                    CurrentLeftPanel = LeftPanels[0];
                }

                // TabPanel is expected to be the object AddView returned. Any other type is
                // skipped.
                var panel = e.TabPanel as PanelViewModel;
                if (panel != null)
                    panel.TabVisible = e.Visible;
            }
        }

        /// <summary>
        /// Notified by the Current setter in every case. It is empty when no module is current.
        /// </summary>
        public string ProjectInfo
        {
            get
            {
                if (Current == null)
                {
                    return string.Empty;
                }
                else
                {
                    return Current.ProjectInfo;
                }
            }
        }

        /// <summary>
        /// The getter formats the current module's Scale as a percentage, so a Scale of 150 reads
        /// as "150%".
        /// </summary>
        public string ScaleValue
        {
            get
            {
                // Null when no module is current.
                return Current?.Module.Scale == null ? null : string.Format("{0}%", Current.Module.Scale);
            }
            set
            {
                OnPropertyChanged("ScaleValue");
            }
        }

        /// <summary>
        /// Forwards to the current module. It does nothing when no module is current.
        /// </summary>
        public void Activated()
        {
            Current?.Module.Activated();
        }

        public void Deactivated()
        {
            Current?.Module.Deactivated();
        }

        /// <summary>
        /// Null gives the bare application title; a module gives "&lt;title&gt; -
        /// [&lt;FullFilePath&gt;]".
        /// </summary>
        string GetMainTitle(IModule module)
        {
            return module == null ? AppStrings.ApplicationTitle : string.Format("{0} - [{1}]", AppStrings.ApplicationTitle, module.FullFilePath);
        }

        #region [ Commands & Shortcut Keys ]

        #region [ Soft Exit = Don't Call Environment.Exit ]

#pragma warning disable CA1822 // Mark members as static
        /// <summary>
        /// Each read builds a new menu item and a new command. The command shows the portal view
        /// before starting a new project through Module.Module.
        /// </summary>
        public MenuItemViewModel FileNewVM => new MenuItemViewModel()
        {
            Header = AppStrings.FileNew,
            Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.N, Avalonia.Input.KeyModifiers.Control),
            Command = ReactiveCommand.Create(() =>
            {
                // Server
                IsPortalView = true;
                // Portal view is set first, so the new-project flow runs on the portal screen.
                Module.Module.NewProject();
            }),
        };

        public MenuItemViewModel FileOpenVM => new MenuItemViewModel()
        {
            Header = AppStrings.FileOpen,
            Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.O, Avalonia.Input.KeyModifiers.Control),
            Command = ReactiveCommand.Create(() =>
            {
                // Server
                IsPortalView = true;
                Module.Module.OpenProject();
            }),
        };

        /// <summary>
        /// Enabled while PropertyBool reports open modules. Reads build a new item each time.
        /// </summary>
        public MenuItemViewModel FileCloseVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.FileClose;
                // Runs only when FileClose on the current module returns true. If the module
                // refuses, the tab stays open.
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (current != null && current.Module.FileClose())
                    {
                        // ModuleClosed removes the tab and syncs the view. Current itself isn't
                        // reassigned here.
                        ModuleClosed(current);
                    }
                }, new PropertyBool(this, a => Modules.Count > 0).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// The command runs FileSave on the current module. Its enabled state follows the module's
        /// FileSaveCanExecute through PropertyBool.
        /// </summary>
        public MenuItemViewModel FileSaveVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.FileSave,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.S, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.FileSave();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.FileSaveCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        /// <summary>
        /// Unlike Save, this is enabled whenever a module is current, with no check on the module's
        /// own state.
        /// </summary>
        public MenuItemViewModel FileSaveAsVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.FileSaveAs;
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (current != null)
                    {
                        current.Module.FileSaveAs();
                    }
                }, new PropertyBool(this, a => Current != null).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// Ctrl+Shift+S saves every open module through SaveAll. It is enabled whenever any module
        /// is open.
        /// </summary>
        public MenuItemViewModel FileSaveAllVM => new MenuItemViewModel()
        {
            Header = AppStrings.FileSaveAll,
            Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.S, Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift),
            Command = ReactiveCommand.Create(() =>
            {
                // Client
                SaveAll();
            },
            new PropertyBool(this, a => Modules.Count > 0).WhenAnyValue(x => x.IsTrue)),
        };

        /// <summary>
        /// Shows the portal view, then asks the current module to open its info page.
        /// </summary>
        public MenuItemViewModel FileInfoVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.FileInfo;

                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // The portal switch comes before the call, so the info page opens on the
                    // portal screen.
                    IsPortalView = true;
                    if (current != null)
                    {
                        current.Module.FileOpenInfo();
                    }
                },
                    new PropertyBool(this, a => Current != null).WhenAnyValue(x => x.IsTrue)
                );

                return tempMenuItem;
            }
        }

        /// <summary>
        /// Enabled through the module's FilePageSetupCanExecute. It has no key gesture.
        /// </summary>
        public MenuItemViewModel FilePageSetupVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.FilePageSetup;
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (current != null)
                    {
                        current.Module.FilePageSetup();
                    }
                }, new PropertyBool(this, (a) =>
                {
                    return Current != null && Current.Module.FilePageSetupCanExecute();
                }).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// Ctrl+P prints the current module, and is gated by FilePrintCanExecute.
        /// </summary>
        public MenuItemViewModel FilePrintVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.FilePrint,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.P, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.FilePrint();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.FilePrintCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        /// <summary>
        /// Saves the current page as an image, and is gated by FileSavePageImageCanExecute.
        /// </summary>
        public MenuItemViewModel FileSavePageImageVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.FileSavePageImage;
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (current != null)
                    {
                        current.Module.FileSavePageImage();
                    }
                }, new PropertyBool(this, (a) =>
                {
                    return Current != null && Current.Module.FileSavePageImageCanExecute();
                }).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// Alt+F4 raises RequestClose. CanCloseAll isn't called here.
        /// </summary>
        public MenuItemViewModel FileExitVM => new MenuItemViewModel()
        {
            Header = AppStrings.FileExit,
            Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.F4, Avalonia.Input.KeyModifiers.Alt),
            Command = ReactiveCommand.Create(() =>
            {
                // Server
                RequestClose?.Invoke(this, new EventArgs());
            }),
        };

        /// <summary>
        /// Ctrl+Z forwards to EditUndo on the current module.
        /// </summary>
        public MenuItemViewModel EditUndoVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditUndo,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Z, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditUndo();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        // The argument 1 is passed through unchanged to the module's check.
                        return Current != null && Current.Module.EditUndoCanExecute(1);
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditRedoVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditRedo,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Y, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditRedo();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.EditRedoCanExecute(1);
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditCutVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditCut,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.X, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditCut();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.EditCutCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditCopyVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditCopy,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.C, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditCopy();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.EditCopyCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditPasteVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditPaste,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.V, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditPaste();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.EditPasteCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditDeleteVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditDelete,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.Delete, Avalonia.Input.KeyModifiers.None),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditDelete();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.EditDeleteCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditSelectAllVM
        {
            get
            {
                return new MenuItemViewModel
                {
                    Header = AppStrings.EditSelectAll,
                    Key = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.A, Avalonia.Input.KeyModifiers.Control),
                    Command = ReactiveCommand.Create(() =>
                    {
                        // Client
                        if (current != null)
                        {
                            current.Module.EditSelectAll();
                        }
                    }, new PropertyBool(this, (a) =>
                    {
                        return Current != null && Current.Module.EditSelectAllCanExecute();
                    }).WhenAnyValue(x => x.IsTrue))
                };
            }
        }

        public MenuItemViewModel EditPageVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.EditPage;
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (current != null)
                    {
                        current.Module.EditPage();
                    }
                }, new PropertyBool(this, (a) =>
                {
                    return Current != null && Current.Module.EditSelectAllCanExecute();
                }).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// Available only for an IModuleLogic module, and enabled through its
        /// DeviceControlCanExecute.
        /// </summary>
        public MenuItemViewModel DeviceControlVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.DeviceControl;
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (Current != null)
                    {
                        // Modules without IModuleLogic are silently skipped.
                        if (Current.Module is IModuleLogic module)
                        {
                            module.DeviceControl();
                        }
                    }
                }, new PropertyBool(this, (a) =>
                {
                    // The predicate returns false whenever there is no current module or it isn't
                    // IModuleLogic.
                    if (Current != null)
                    {
                        if (Current.Module is IModuleLogic module)
                        {
                            return module.DeviceControlCanExecute();
                        }
                    }
                    return false;
                }).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// Follows the same pattern as device control: only IModuleLogic modules, gated by
        /// VersionConvertCanExecute.
        /// </summary>
        public MenuItemViewModel VersionConvertVM
        {
            get
            {
                MenuItemViewModel tempMenuItem = new MenuItemViewModel();
                tempMenuItem.Header = AppStrings.VersionConvert;
                tempMenuItem.Command = ReactiveCommand.Create(() =>
                {
                    // Client
                    if (Current != null)
                    {
                        if (Current.Module is IModuleLogic module)
                        {
                            module.VersionConvert();
                        }
                    }
                }, new PropertyBool(this, (a) =>
                {
                    if (Current != null)
                    {
                        if (Current.Module is IModuleLogic module)
                        {
                            return module.VersionConvertCanExecute();
                        }
                    }
                    return false;
                }).WhenAnyValue(x => x.IsTrue));
                return tempMenuItem;
            }
        }

        /// <summary>
        /// Always enabled. It opens the About window, passing along the shell's ApplicationVersion.
        /// </summary>
        public MenuItemViewModel HelpSoftwareAboutVM => new MenuItemViewModel()
        {
            Header = AppStrings.HelpSoftwareAbout,
            Command = ReactiveCommand.Create(() =>
            {
                // Client
                AboutWindowViewModel viewModel = new AboutWindowViewModel
                {
                    ApplicationVersion = this.ApplicationVersion
                };

                // The dialog is shown only under a classic desktop lifetime. Under any other
                // lifetime the command does nothing.
                if (Avalonia.Application.Current.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var dlg = new Views.AboutWindow
                    {
                        DataContext = viewModel,
                    };
                    // The dialog is owned by the desktop main window.
                    dlg.ShowDialog(desktop.MainWindow);
                }
            })
        };
#pragma warning restore CA1822 // Mark members as static
        #endregion

        #region [ Short Cut Keys ]
        /// <summary>
        /// Each shortcut property rereads its menu item property, so every read builds a new item
        /// and a new command rather than reusing one.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FileNew => FileNewVM.Command;
        public Avalonia.Input.KeyGesture FileNewKey => FileNewVM.Key;

        public ReactiveCommand<Unit, Unit> FileOpen => FileOpenVM.Command;

        public ReactiveCommand<Unit, Unit> FileClose => FileCloseVM.Command;

        public ReactiveCommand<Unit, Unit> FileSave => FileSaveVM.Command;

        public ReactiveCommand<Unit, Unit> FileSaveAs => FileSaveAsVM.Command;

        public ReactiveCommand<Unit, Unit> FileSaveAll => FileSaveAllVM.Command;

        public ReactiveCommand<Unit, Unit> FileInfo => FileInfoVM.Command;

        public ReactiveCommand<Unit, Unit> FileSavePageImage => FileSavePageImageVM.Command;

        public ReactiveCommand<Unit, Unit> FileExit => FileExitVM.Command;

        public ReactiveCommand<Unit, Unit> EditUndo => EditUndoVM.Command;

        public ReactiveCommand<Unit, Unit> EditRedo => EditRedoVM.Command;

        public ReactiveCommand<Unit, Unit> EditCut => EditCutVM.Command;

        public ReactiveCommand<Unit, Unit> EditCopy => EditCopyVM.Command;

        public ReactiveCommand<Unit, Unit> EditPaste => EditPasteVM.Command;

        public ReactiveCommand<Unit, Unit> EditDelete => EditDeleteVM.Command;

        public ReactiveCommand<Unit, Unit> EditSelectAll => EditSelectAllVM.Command;

        public ReactiveCommand<Unit, Unit> EditPage => EditPageVM.Command;

        public ReactiveCommand<Unit, Unit> DeviceControl => DeviceControlVM.Command;

        public ReactiveCommand<Unit, Unit> VersionConvert => VersionConvertVM.Command;

        public ReactiveCommand<Unit, Unit> HelpSoftwareAbout => HelpSoftwareAboutVM.Command;
        #endregion
        #endregion [ Commands & Shortcut Keys ]
    }
}
