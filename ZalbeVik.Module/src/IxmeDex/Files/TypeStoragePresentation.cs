namespace IxmeDex.Files
{
    using System;
    using System.IO;

    /// <summary>
    /// Kinds of file a storage may hold.
    /// </summary>
    public enum ProjectFilesType
    {
        Unknown = 0,
        ProjectFile,
        MacroTemplFile,
    }

    /// <summary>
    /// Picks the presentation of a file from its name.
    /// </summary>
    public static class TypeStoragePresentation
    {
        /// <summary>Project file.</summary>
        public static readonly string DIADEM_EXTENSION = ".dlgx";

        /// <summary>Copy of a project kept when the device applies it (a project file).</summary>
        public static readonly string DIADEM_BAK_EXTENSION = ".dlgb";

        /// <summary>Macro-template file: a macro template on its own, never opened as a project.</summary>
        public static readonly string DIADEM_MACRO_EXTENSION = ".dlgm";

        private sealed class StoragePresentation : IStoragePresentation
        {
            public StoragePresentation(ProjectFilesType fileType, string extension)
            {
                this.FileType = fileType;
                this.Extension = extension;
            }

            public ProjectFilesType FileType { get; }

            public string Extension { get; }
        }

        /// <summary>
        /// The presentation for the file name, or null when the extension is not one of ours.
        /// </summary>
        public static IStoragePresentation GetStoragePresentation(string fileName)
        {
            string ext = Path.GetExtension(fileName ?? string.Empty);
            ProjectFilesType type = GetFileType(fileName);
            return type == ProjectFilesType.Unknown ? null : new StoragePresentation(type, ext);
        }

        /// <summary>
        /// The kind of file the name says (the extension, case-insensitive).
        /// </summary>
        public static ProjectFilesType GetFileType(string fileName)
        {
            string ext = Path.GetExtension(fileName ?? string.Empty);
            if (ext.Equals(DIADEM_EXTENSION, StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(DIADEM_BAK_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                return ProjectFilesType.ProjectFile;
            }

            if (ext.Equals(DIADEM_MACRO_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                return ProjectFilesType.MacroTemplFile;
            }

            return ProjectFilesType.Unknown;
        }
    }
}
