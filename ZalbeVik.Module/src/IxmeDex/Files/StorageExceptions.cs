namespace IxmeDex.Files
{
    using System;

    /// <summary>
    /// The file a storage should read does not exist.
    /// </summary>
    public class StorageFileNotExistsException : Exception
    {
        public StorageFileNotExistsException(string fileName)
            : base($"File not found: {fileName}")
        {
            this.FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>
    /// The storage does not hold the lock on its file (it never took it, it was closed, or the
    /// file was replaced or removed), so it may not write the file.
    /// </summary>
    public class StorageFileNotLockedExeption : Exception
    {
        public StorageFileNotLockedExeption(string fileName)
            : base($"The project file is not held by this program and was not saved: {fileName}")
        {
            this.FileName = fileName;
        }

        public string FileName { get; }
    }
}
