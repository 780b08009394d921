/*
 * Holds a read-only summary of one project file for display: its full path, the file name and the
 * folder split from that path, and the author and comment passed in by the caller. The constructor
 * fills every property once, so the object is a snapshot and does not follow later changes on
 * disk. A null or empty path throws ArgumentNullException before anything is read.
 */
using IxmeDex.Core;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.IO;

namespace ZalbeVik.Module.ViewModels 
{
    public class FileViewModel
    {
        public FileViewModel(string fileFullName, string author, string comment)
        {
            if (string.IsNullOrEmpty(fileFullName))
            {
                throw new ArgumentNullException(nameof(fileFullName));
            }

            Source = fileFullName;
            ProjectName = Path.GetFileName(Source);
            ProjectPath = Path.GetDirectoryName(Source);
            ProjectAuthor = author;
            ProjectComment = comment;

            // An existing file shows its last write time as the short date, a space and the long
            // time. A missing file shows the localized not-found text instead and sets
            // IsNotExists.
            if (File.Exists(Source))
            {
                FileInfo info = new FileInfo(Source);
                LastChange = info.LastWriteTime.ToShortDateString() + " " + info.LastWriteTime.ToLongTimeString();
                IsNotExists = false;
            }
            else
            {
                LastChange = Strings.FileNotExistsInfo;
                IsNotExists = true;
            }
        }

        #region Properties

        public string Source { get; }

        public string ProjectName { get; }

        public string ProjectPath { get; }

        public string LastChange { get; }

        public string ProjectAuthor { get; }

        public string ProjectComment { get; }
        public bool IsNotExists { get; }
        #endregion Properties
    }
}
