/*
 * Sets out the contract for a module the shell hosts. A module exposes its content, title, scale
 * and file path, and raises events when modified, closed from inside or rescaled. It pairs most of
 * its File and Edit commands with a CanExecute query that reports whether the command is
 * available.
 */
using System;

namespace IxmeDex.Core {
    public interface IModule {
        event EventHandler OnModified;
        event EventHandler OnInternalClosed;
        event EventHandler<int> OnScaleChanged;

        int Scale { get; }
        object Container { get; set; }
        object Content { get; }
        string Title { get; }
        string ProjectInfo { get; }
        bool IsModified { get; }
        string FullFilePath { get; }
        void Activate();
        void Deactivate();
        bool IsActive { get; }
        void Activated();
        void Deactivated();
        /// <summary>
        /// FileClose, FileSave and FileSaveAs return bool, unlike the void commands, so callers can
        /// learn whether the action went through.
        /// </summary>
        bool FileClose();
        bool FileSave();
        bool FileSaveCanExecute();
        bool FileSaveAs();
        void FilePageSetup();
        bool FilePageSetupCanExecute();
        void FilePrint();
        bool FilePrintCanExecute();
        void FileSavePageImage();
        bool FileSavePageImageCanExecute();
        void FileOpenInfo();
        void EditUndo();
        /// <summary>
        /// count defaults to 1 when omitted.
        /// </summary>
        bool EditUndoCanExecute(int count = 1);
        void EditRedo();
        bool EditRedoCanExecute(int count = 1);
        void EditCut();
        bool EditCutCanExecute();
        void EditCopy();
        bool EditCopyCanExecute();
        void EditPaste();
        bool EditPasteCanExecute();
        void EditDelete();
        bool EditDeleteCanExecute();
        void EditSelectAll();
        void EditPage();
        bool EditSelectAllCanExecute();
        void EditMoveToLibrary();
        bool EditMoveToLibraryCanExecute();

    }
}
