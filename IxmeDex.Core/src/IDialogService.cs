/*
 * Hides file, folder and message dialogs behind UI-neutral types so core code needs no windowing
 * library. The enums keep the numeric values of their Windows Forms counterparts, so an
 * implementation can cast them straight across.
 */
namespace IxmeDex.Core {

    public delegate string GetFolderDelegate(bool newButtonShow, string path, string caption = "");
    /// <summary>
    /// Passed to SaveFile as its optional validate argument to accept or reject a chosen file name.
    /// </summary>
    public delegate bool FileIsValid(string fileName);

    public enum ShowBoxButton {
        OK = 0x0,               // MessageBoxButtons.OK
        OKCancel = 0x1,         // MessageBoxButtons.OKCancel
        YesNoCancel = 0x3,      // MessageBoxButtons.YesNoCancel
        YesNo = 0x4,            // MessageBoxButtons.YesNo

    }
    public enum ShowBoxImage {
        None = 0x0,             // MessageBoxIcon.None
        /// <summary>
        /// Hand, Stop and Error share 0x10, so they are aliases that compare equal. Exclamation
        /// with Warning, and Asterisk with Information, pair the same way.
        /// </summary>
        Hand = 0x10,            // MessageBoxIcon.Hand
        Stop = 0x10,            // MessageBoxIcon.Stop
        Error = 0x10,           // MessageBoxIcon.Error
        Question = 0x20,        // MessageBoxIcon.Question
        Exclamation = 0x30,     // MessageBoxIcon.Exclamation
        Warning = 0x30,         // MessageBoxIcon.Warning
        Asterisk = 0x40,        // MessageBoxIcon.Asterisk
        Information = 0x40,     // MessageBoxIcon.Information
    }

    /// <summary>
    /// Numbered like DialogResult, so OK, Cancel, Yes and No convert by a plain cast.
    /// </summary>
    public enum ShowMessageResult {
        None = 0x0,
        Ok = 0x1,
        Cancel = 0x2,
        Yes = 0x6,
        No = 0x7,
    }
    public interface IDialogService {
        object Owner { get; }
        string GetFile(string defaultFileName, string filter, string caption = "");
        string GetFolder(bool showNewFolderButton, string selectedPath, string caption = "");
        string SaveFile(string path, string defaultFileName, string filter, FileIsValid validate = null, string caption = "");
        ShowMessageResult ShowMessage(string message, ShowBoxButton button, ShowBoxImage icon);
    }
}
