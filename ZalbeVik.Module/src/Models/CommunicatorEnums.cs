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
    /// Communicator events. Readers name some under a second name: Disconnected is the drop
    /// (Disconnecting), Stop and ActionCommunicator are Stop() (Deactivate).
    /// </summary>
    public enum EventCommExsys
    {
        Activate,
        Deactivate,
        Connecting,
        Disconnecting,
        Success_Load,
        Disconnected = Disconnecting,
        Stop = Deactivate,
        ActionCommunicator = Deactivate,
    }

    // Other names the callers use for the same enums. A type name cannot alias an enum across
    // files, so each name is a static class whose constants are the enum's values.

    public static class TypeCommLanlevex
    {
        public const TypeCommExsys Simulator = TypeCommExsys.Simulator;
        public const TypeCommExsys Device = TypeCommExsys.Device;
    }

    public static class StateCommLanlevex
    {
        public const StateCommExsys Unactive = StateCommExsys.Unactive;
        public const StateCommExsys Connected = StateCommExsys.Connected;
        public const StateCommExsys Disconnected = StateCommExsys.Disconnected;
    }

    public static class StateDeviceLanlevex
    {
        public const StateDeviceExsys Unknown = StateDeviceExsys.Unknown;
        public const StateDeviceExsys Tuning = StateDeviceExsys.Tuning;
        public const StateDeviceExsys Job = StateDeviceExsys.Job;
        public const StateDeviceExsys WaitRestart = StateDeviceExsys.WaitRestart;
        public const StateDeviceExsys WaitApply = StateDeviceExsys.WaitApply;
        public const StateDeviceExsys WaitLicense = StateDeviceExsys.WaitLicense;
        public const StateDeviceExsys LimitedJob = StateDeviceExsys.LimitedJob;
    }

    public static class EventCommLanlevex
    {
        public const EventCommExsys Activate = EventCommExsys.Activate;
        public const EventCommExsys Deactivate = EventCommExsys.Deactivate;
        public const EventCommExsys Connecting = EventCommExsys.Connecting;
        public const EventCommExsys Disconnecting = EventCommExsys.Disconnecting;
        public const EventCommExsys Success_Load = EventCommExsys.Success_Load;
        public const EventCommExsys Disconnected = EventCommExsys.Disconnected;
        public const EventCommExsys Stop = EventCommExsys.Stop;
        public const EventCommExsys ActionCommunicator = EventCommExsys.ActionCommunicator;
    }

    public static class CommunicatorAction
    {
        public const EventCommExsys Stop = EventCommExsys.Stop;
    }

    public static class EventCommunicator
    {
        public const EventCommExsys ActionCommunicator = EventCommExsys.ActionCommunicator;
    }
}
