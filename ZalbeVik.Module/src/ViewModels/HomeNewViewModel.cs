/*
 * Backs the new-project page. The constructor needs a manifest file named in the module settings;
 * device names, versions and preview images are all queried from that manifest. The folder, grid
 * step index and page size come from the shared ModuleSettings, and the folder and grid step index
 * are written straight back to it. The files already in the chosen folder are listed so a name can
 * be picked that does not collide. CreateCommand is enabled only while every field passes its
 * check; it then builds the project database from the manifest, opens the new module in the shell,
 * adds it to the recent list and saves settings.
 */
using Avalonia.Media.Imaging;
using IxmeDex.Core;
using IxmeDex.DbAccess;
using IxmeDex.Files;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class HomeNewViewModel : ViewModel, IHomeViewModel
    {
        private readonly IDialogService dialogService;
        public ObservableCollection<string> Files { get; } = new ObservableCollection<string>();

        public bool isEnable = true;
        private string projectName;
        private string author;

        private string comment;

        private int currentWidth;
        private int currentHeight;
        private readonly ManifestAction manifest;
        private string currentDevice;
        /// <summary>
        /// Numeric form of the chosen version. 0 means no version is chosen, and the create check
        /// refuses that.
        /// </summary>
        private uint selectedDeviceVesrion;

        /// <summary>
        /// Throws when the manifest setting is empty or names no existing file, so an instance
        /// exists only with a manifest to read. The author starts as the OS user name, the page
        /// size comes from the saved NewWidth and NewHeight, and Files is filled from the saved
        /// NewPath.
        /// </summary>
        public HomeNewViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            if (string.IsNullOrEmpty(Settings.ManifestFile))
            {
                throw new Exception(Strings.ManifestNoFileError);
            }

            if (!File.Exists(Settings.ManifestFile))
            {
                throw new Exception(Strings.ManifestErrorNotFind);
            }

            author = Environment.UserName;

            manifest = new ManifestAction(Settings.ManifestFile);
            
            currentWidth = Settings.NewWidth;
            currentHeight = Settings.NewHeight;

            UpdateFileList();
        }

        public string ProjectName
        {
            get => projectName;
            set
            {
                projectName = value;
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        /// <summary>
        /// Kept in the shared settings rather than in a field, so the chosen folder persists. Each
        /// assignment rescans that folder for project files before raising the change.
        /// </summary>
        public string ProjectPath
        {
            get => Settings.NewPath;
            set
            {
                Settings.NewPath = value;
                UpdateFileList();
                OnPropertyChanged(nameof(ProjectPath));
            }
        }

        public string Author
        {
            get => author;
            set
            {
                author = value;

                OnPropertyChanged(nameof(Author));
            }
        }

        public string Comment
        {
            get => comment;
            set
            {
                comment = value;

                OnPropertyChanged(nameof(Comment));
            }
        }

        public int CurrentWidth
        {
            get => currentWidth;
            set
            {
                currentWidth = value;
                OnPropertyChanged(nameof(CurrentWidth));
            }
        }

        public int CurrentHeight
        {
            get => currentHeight;
            set
            {
                currentHeight = value;
                OnPropertyChanged(nameof(CurrentHeight));
            }
        }

        /// <summary>
        /// Each read makes a new list copied from ModuleSettings.GridSteps. GridStepsIndex is kept
        /// in the settings and picks an entry from this list when a project is created.
        /// </summary>
        public List<int> GridSteps => ModuleSettings.GridSteps.ToList();
        public int GridStepsIndex
        {
            get => Settings.NewGridStepsIndex;
            set
            {
                Settings.NewGridStepsIndex = value;
                OnPropertyChanged(nameof(GridStepsIndex));
            }
        }

        public List<string> Devices => manifest.QueryDevices();

        /// <summary>
        /// Also raises change for DeviceVersions and DeviceImage, because both are computed from
        /// currentDevice and bindings must read them again.
        /// </summary>
        public string SelectedDevice
        {
            get => currentDevice;
            set
            {
                currentDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
                OnPropertyChanged(nameof(DeviceVersions));
                OnPropertyChanged(nameof(DeviceImage));
            }
        }

        public List<string> DeviceVersions => manifest.QueryDeviceVersions(currentDevice);

        /// <summary>
        /// Shown as text but stored as a number. The setter parses with
        /// ManifestAction.ParseVersion, a null value clears it to 0, and the getter formats the
        /// number back with ConvertVersion.
        /// </summary>
        public string SelectedDeviceVesrion
        {
            get => ManifestAction.ConvertVersion(selectedDeviceVesrion);
            set
            {
                if (value != null)
                {
                    selectedDeviceVesrion = ManifestAction.ParseVersion(value);
                }
                else
                {
                    selectedDeviceVesrion = 0;
                }
                OnPropertyChanged(nameof(SelectedDeviceVesrion));
            }
        }

        /// <summary>
        /// Lists only the top-level files with the module's project extension, and shows file names
        /// without their folder. When the folder does not exist, the collection keeps its previous
        /// contents.
        /// </summary>
        private void UpdateFileList()
        {
            if (Directory.Exists(ProjectPath))
            {
                string[] files = Directory.GetFiles(ProjectPath, "*." + Module.DIADEM_FILE_EXTENSION, SearchOption.TopDirectoryOnly);

                Files.Clear();

                foreach (string file in files)
                {
                    Files.Add(Path.GetFileName(file));
                }
            }
        }

        private ReactiveCommand<Unit, Unit> overviewCommand;

        /// <summary>
        /// Opens a folder picker at the current path. A null or empty result, as from a cancel,
        /// leaves the path unchanged. Otherwise, assigning ProjectPath stores the folder and
        /// rescans it.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OverviewCommand => overviewCommand ?? (overviewCommand = ReactiveCommand.Create(() =>
        {
            string directory = dialogService.GetFolder(true, ProjectPath);
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            ProjectPath = directory;
        }));
        private ReactiveCommand<Unit, Unit> createCommand;
        /// <summary>
        /// Creates the database for the chosen device and version, localizes it, and then creates
        /// the module with the page size, grid step, author and comment. Any exception, including a
        /// GridStepsIndex outside GridSteps, is shown as an error and skips the settings save.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CreateCommand => createCommand ?? (createCommand = ReactiveCommand.Create(() =>
        {
            try
            {
                DatabaseService databaseService = manifest.CreateProject(currentDevice, selectedDeviceVesrion);
                manifest.LocalizationProject(databaseService.Data);

                // Joins folder and name with Path.Combine and then appends the storage extension
                // as a suffix. The can-execute check builds the same path, so the existence test
                // matches the file that would be created here.
                string fileName = Path.Combine(ProjectPath, ProjectName) + TypeStoragePresentation.DIADEM_EXTENSION;
                
                IModuleLogic module = Module.FileNew(new FileNewOptions
                {
                    Data = databaseService.Data,
                    GridStep = GridSteps[GridStepsIndex],
                    PageWidth = currentWidth,
                    PageHeight = currentHeight,
                    Filename = fileName,
                    Author = author,
                    Comment = comment
                });

                // The new path is added only when no recent entry matches it ignoring case, so the
                // same path with different letter case is not added twice.
                if (!Settings.OpenLastFiles.Any(f => f.ToLower().Equals(fileName.ToLower())))
                {
                    Settings.OpenLastFiles.Add(fileName);
                }

                Module.Shell.LoadModule(module);
            }
            catch (Exception ex)
            {
                dialogService.ShowMessage(ex.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                return;
            }

            // Reached only on success, because the catch returns first.
            Module.Shell.SaveSettings();
        },
        new PropertyBool(this, _ =>
        {
            if (string.IsNullOrEmpty(ProjectName))
            {
                return false;
            }

            if (string.IsNullOrEmpty(ProjectPath))
            {
                return false;
            }

            if (!Directory.Exists(ProjectPath))
            {
                return false;
            }

            if (File.Exists(Path.Combine(ProjectPath, ProjectName) + TypeStoragePresentation.DIADEM_EXTENSION))
            {
                return false;
            }

            if (currentWidth < 100 || currentWidth > 5000)
            {
                return false;
            }

            if (currentHeight < 100 || currentHeight > 5000)
            {
                return false;
            }

            if (string.IsNullOrEmpty(currentDevice))
            {
                return false;
            }

            if (selectedDeviceVesrion == 0)
            {
                return false;
            }

            return true;
        }).WhenAnyValue(x => x.IsTrue)));

        /// <summary>
        /// Shortcut to the shared module settings, which several properties read and write
        /// directly.
        /// </summary>
        private ModuleSettings Settings => Module.Settings;

        public string Title => Strings.CreateTitleWindow;

        public HomeMode Mode => HomeMode.New;

        private bool isVisible;
        public bool Visible {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged(nameof(Visible));
            }
        }

        public bool Enable
        {
            get => isEnable;
            set
            {
                isEnable = value;
                OnPropertyChanged(nameof(Enable));
            }
        }

        #region Preview members

        private Bitmap deviceImage;

        /// <summary>
        /// Returns null when no device is chosen or the image cannot be loaded; any exception from
        /// loading is swallowed. Each read releases the bitmap the read before returned.
        /// </summary>
        public Bitmap DeviceImage
        {
            get
            {
                deviceImage?.Dispose();
                deviceImage = null;
                if (!string.IsNullOrEmpty(currentDevice))
                {
                    try
                    {
                        return deviceImage = new Bitmap(manifest.GetDeviceImageFileName(currentDevice));
                    }
                    catch { }
                }

                return null;
            }
        }

        #endregion Preview members
    }
}
