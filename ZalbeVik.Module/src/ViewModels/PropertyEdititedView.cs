namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// How a property row edits its value.
    /// </summary>
    public enum PropertyEdititedView
    {
        Simple,
        List,
        CheckList,
        FileName
    }
}
