namespace ZalbeVik.Module.Models
{
    /// <summary> Communication type </summary>
    public enum TypeCommExsys
    {
        Simulator,
        Device,
    }

    /// <summary> Connection state; Unactive (0) until Start, and again after Stop </summary>
    public enum StateCommExsys
    {
        Unactive = 0,
        Connected,
        Disconnected,
    }

    /// <summary> Device state; 1..6 are the device's own codes </summary>
    public enum StateDeviceExsys
    {
        Unknown = 0,
        Tuning = 1,
        Job = 2,
        WaitRestart = 3,
        WaitApply = 4,
        WaitLicense = 5,
        LimitedJob = 6,
    }

    /// <summary>
    /// Communicator events. The licence page names the drop (Disconnecting) Disconnected.
    /// </summary>
    public enum EventCommExsys
    {
        Activate,
        Deactivate,
        Connecting,
        Disconnecting,
        Success_Load,
        Disconnected = Disconnecting,
    }
}
