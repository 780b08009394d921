namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// Author and comment of the project shown on the Info page.
    /// </summary>
    public interface IProjectCommentView
    {
        string Author { get; }

        string Comment { get; }

        void Update(string author, string comment);
    }
}
