namespace IxmeDex.Files
{
    /// <summary>
    /// How a file presents a document: which kind of file it is and the extension it carries.
    /// </summary>
    public interface IStoragePresentation
    {
        ProjectFilesType FileType { get; }

        string Extension { get; }
    }
}
