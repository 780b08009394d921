/*
 * Lets the user pick the manifest file. The path is kept in the shared module settings, which the
 * new-project page reads when it is constructed.
 */
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Reactive;
using ReactiveUI;
using System.IO;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels 
{
    public class HomeOptionsViewModel : ViewModel, IHomeViewModel
    {
        public bool isEnable = true;
        /// <summary>
        /// No field of its own: reads and writes Module.Settings.ManifestFile directly.
        /// </summary>
        public string ManifestFile
        {
            get => Module.Settings.ManifestFile;
            set {
                Module.Settings.ManifestFile = value;
                OnPropertyChanged(nameof(ManifestFile));
            }
        }

        #region Commands

        private ReactiveCommand<Unit, Unit> setManifestCommand;
        /// <summary>
        /// Opens a file picker at the current manifest, filtered by the manifest extension. A null
        /// or empty result, as from a cancel, changes nothing. Otherwise the setter stores the path
        /// and the settings are saved at once.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SetManifestCommand => setManifestCommand ?? (setManifestCommand = ReactiveCommand.Create(() =>
        {
            string currentFile = Module.Settings.ManifestFile;
            string fileName = Module.Shell.DialogService.GetFile(currentFile, string.Format(Strings.ManifestFileTemplate, Module.MANIFEST_FILE_EXTENSION));
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            ManifestFile = fileName;
            Module.Shell.SaveSettings();
        }));
        #endregion Commands

        #region Layout members

        public string Title => Strings.ProjectSettingsTitleWindow;

        public HomeMode Mode => HomeMode.Options;

        private bool isVisible;
        public bool Visible
        {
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

        #endregion Layout members
    }
}
