namespace IxmeDex.Files
{
    using IxmeDex.DOM;

    /// <summary>
    /// A place a project document is kept in. The storage holds its file while a module edits it.
    /// </summary>
    public interface IStorage
    {
        /// <summary>The file path as the storage was given it.</summary>
        string FileName { get; }

        /// <summary>The file name with its extension, without the folder.</summary>
        string Title { get; }

        /// <summary>Reads the document; null when the file is not of the storage's kind.</summary>
        Document Open();

        /// <summary>Writes the document; throws StorageFileNotLockedExeption without the file lock.</summary>
        void Save(Document document);

        /// <summary>Releases the file.</summary>
        void Close();
    }
}
