/*
 * Backs the open-project page. It lists recent projects taken from the module settings and opens
 * them in the shell, one at a time or several together. Each time the page becomes visible, the
 * list is rebuilt by opening every recent file to read its author and comment, and entries whose
 * files have disappeared are removed from the settings along the way. Multi-selection is reported
 * through SelectedFiles and takes priority over SelectedFile in the open and delete-link commands.
 * A file picked with BrowseCommand is opened directly and added to the recent list.
 */
using IxmeDex.Core;
using IxmeDex.Files;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class HomeOpenViewModel : ViewModel, IHomeViewModel
    {
        private readonly IDialogService dialogService;

        /// <summary>
        /// Rebuilt from the settings each time the page becomes visible.
        /// </summary>
        public ObservableCollection<FileViewModel> Files { get; } = new ObservableCollection<FileViewModel>();

        private FileViewModel selectedFile;
        /// <summary>
        /// Holds items only for selections of two or more. When it is empty, the commands use
        /// SelectedFile.
        /// </summary>
        private List<FileViewModel> selectedFiles = new List<FileViewModel>();
        
        public bool isEnable = true;

        public HomeOpenViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        }

        private void UpdateFiles()
        {
            Files.Clear();

            int i = 0;
            // Iterates by index because entries can be removed while the loop runs.
            while (i < Module.Settings.OpenLastFiles.Count)
            {
                string name = Module.Settings.OpenLastFiles[i];
                IStoragePresentation presentation = TypeStoragePresentation.GetStoragePresentation(name);
                // A path with no storage presentation stays in the settings but is not listed.
                if (presentation != null)
                {
                    try
                    {
                        using (JsonStorage storage = JsonStorage.CreateExisting(name, null, presentation))
                        {
                            IxmeDex.DOM.Document document = storage.Open();
                            // A document that opens as null is not listed.
                            if (document != null)
                            {
                                Files.Add(new FileViewModel(name, document.Author, document.Comment));
                                storage.Close();
                            }
                        }
                    }
                    catch(StorageFileNotExistsException)
                    {
                        Module.Settings.OpenLastFiles.Remove(name);
                        Module.Shell.SaveSettings();
                        // Skips i++ because the removal shifts the next entry into index i. For
                        // example, with [a, b, c] and b missing at i = 1, the list becomes [a, c]
                        // and c is read next at i = 1.
                        continue;
                    }
                    catch { }
                }
                i++;
            }
            OnPropertyChanged(nameof(Files));
        }

        public FileViewModel SelectedFile
        {
            get => selectedFile;
            set
            {
                selectedFile = value;
                OnPropertyChanged(nameof(SelectedFile));
            }
        }

        /// <summary>
        /// Tracks multi-selection only when more than one item is selected. A single selection is
        /// left to SelectedFile, and each list, an empty one too, replaces the previous selection.
        /// </summary>
        public void SelectedFiles(System.Collections.IList files)
        {
            if(selectedFiles.Count > 0)
            {
                selectedFiles.Clear();
            }
            if (files.Count > 1)
            {
                foreach (var item in files)
                {
                    selectedFiles.Add(item as FileViewModel);
                }
            }
        }

        #region Commands

        private ReactiveCommand<Unit, Unit> browseCommand;
        public ReactiveCommand<Unit, Unit> BrowseCommand => browseCommand ?? (browseCommand = ReactiveCommand.Create(() =>
        {
            // File picker filtered by the project extension. Cancelling does nothing.
            string fileName = dialogService.GetFile(string.Empty, String.Format(Strings.AppFilesTemplate, Module.DIADEM_FILE_EXTENSION));
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            try
            {
                Module module = Module.FileOpen(fileName);
                if (module == null)
                {
                    // Not a project (a macro-template file): nothing opens.
                    return;
                }

                // List.Contains compares exact strings here. The entry is also added to Files, so
                // it appears without a refresh.
                if (!Module.Settings.OpenLastFiles.Contains(fileName))
                {
                    Module.Settings.OpenLastFiles.Add(fileName);
                    Files.Add(new FileViewModel(fileName, module.Document.Author, module.Document.Comment));
                }

                // Remembers the folder of the file just opened.
                Module.Settings.OpenPath = Path.GetDirectoryName(fileName);

                Module.Shell.LoadModule(module);
                Module.Shell.SaveSettings();
            }
            catch (Exception ex)
            {
                dialogService.ShowMessage(string.Format(Strings.MessageErrorDocumentOpen, ex.Message), ShowBoxButton.OK, ShowBoxImage.Error);
            }
        }));
        /// <summary>
        /// With a multi-selection, each file is opened in turn, and a failure on one is reported
        /// without stopping the rest. Otherwise SelectedFile is opened, or nothing happens when
        /// none is selected.
        /// </summary>
        public void OpenFileCommand()
        {
            if (selectedFiles.Count > 1)
            {
                foreach (FileViewModel item in selectedFiles)
                {
                    try
                    {
                        OpenFile(item.Source);
                    }
                    catch (Exception ex)
                    {
                        dialogService.ShowMessage(string.Format(Strings.MessageErrorDocumentOpen, ex.Message), ShowBoxButton.OK, ShowBoxImage.Error);
                    }
                }
            }
            else
            {
                if (SelectedFile == null)
                {
                    return;
                }
                try
                {
                    OpenFile(SelectedFile.Source);
                }
                catch (Exception ex)
                {
                    dialogService.ShowMessage(string.Format(Strings.MessageErrorDocumentOpen, ex.Message), ShowBoxButton.OK, ShowBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens a recent project in its own tab, unless it is missing or already open (a double
        /// click does not pass through the Open command's check).
        /// </summary>
        private static void OpenFile(string fileName)
        {
            if (File.Exists(fileName) && !Module.ProjectEditing(fileName.ToLower()))
                Module.Shell.LoadModule(Module.FileOpen(fileName));
        }

        private ReactiveCommand<Unit, Unit> openCommand;
        public ReactiveCommand<Unit, Unit> OpenCommand => openCommand ?? (openCommand = ReactiveCommand.Create(() =>
        {
            OpenFileCommand();

        }, new PropertyBool(this, _ =>
        {
            if (selectedFiles.Count > 1)
            {
                return true;
            }
            if (SelectedFile == null)
            {
                return false;
            }

            if (!File.Exists(SelectedFile.Source))
            {
                return false;
            }

            if (Module.ProjectEditing(SelectedFile.Source.ToLower()))
            {
                return false;
            }

            return true;
        }).WhenAnyValue(x => x.IsTrue)));

        private ReactiveCommand<Unit, Unit> deleteLinkCommand;
        /// <summary>
        /// Removes entries from the recent list in settings and from the visible list, but does not
        /// save the settings. The loop runs over an array copy, so it is unaffected if
        /// selectedFiles changes while items are removed.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DeleteLinkCommand => deleteLinkCommand ?? (deleteLinkCommand = ReactiveCommand.Create(() =>
        {
            if (selectedFiles.Count > 1)
            {
                foreach (FileViewModel item in selectedFiles.ToArray())
                {
                    Module.Settings.OpenLastFiles.Remove(item.Source);
                    Files.Remove(item);
                }
            }
            else
            {
                Module.Settings.OpenLastFiles.Remove(SelectedFile.Source);
                Files.Remove(SelectedFile);
            }
        }, new PropertyBool(this, _ =>
        {
            return SelectedFile != null;
        }).WhenAnyValue(x => x.IsTrue)));

        #endregion Commands

        #region Layout members

        public string Title => Strings.OpenTittleWindow;

        public HomeMode Mode => HomeMode.Open;

        private bool isVisible;
        public bool Visible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                // Becoming visible reloads the recent list. Becoming hidden leaves it as it is.
                if (isVisible)
                {
                    UpdateFiles();
                }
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
