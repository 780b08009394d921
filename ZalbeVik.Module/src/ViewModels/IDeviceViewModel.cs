namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// A page of the device window (Inform, Loader, License) as DeviceViewModel switches them.
    /// </summary>
    public interface IDeviceViewModel
    {
        string Title { get; }

        DeviceViewMode Mode { get; }

        bool Visible { get; set; }
    }

    public enum DeviceViewMode
    {
        Inform,
        Loader,
        License
    }

    /// <summary>
    /// Severity of DeviceLoaderViewModel.ReasonText.
    /// </summary>
    public enum ReasonMessageSeverity
    {
        Error,
        Warning
    }
}
