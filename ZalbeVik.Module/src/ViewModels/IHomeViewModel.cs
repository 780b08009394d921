namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// A page of the start screen (Open, New, Options, Info) as HomeViewModel switches them.
    /// </summary>
    public interface IHomeViewModel
    {
        string Title { get; }

        HomeMode Mode { get; }

        bool Visible { get; set; }

        bool Enable { get; set; }
    }

    public enum HomeMode
    {
        Open,
        New,
        Options,
        Info
    }
}
