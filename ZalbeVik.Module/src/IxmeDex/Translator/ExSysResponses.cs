using System;
using System.IO;

namespace IxmeDex.Translator
{
    /// <summary>
    /// The result of a request. This base class alone means that no answer came (timeout, no
    /// connection, a broken reply); its text says why.
    /// </summary>
    public class ResponseObject
    {
        private readonly string text;

        public ResponseObject(string text) { this.text = text; }
        protected ResponseObject() { }

        public override string ToString() { return text ?? GetType().Name; }
    }

    /// <summary> An answer (or a push) the device sent </summary>
    public class AckResponse : ResponseObject
    {
    }

    /// <summary> The device carried out the request </summary>
    public class CompleteOperation : AckResponse
    {
        public override string ToString() { return "Operation completed"; }
    }

    /// <summary> The device refused the request </summary>
    public class ErrorResponse : AckResponse
    {
        public ushort ErrorCode { get; set; }
        public string Message { get; set; }

        public override string ToString() { return $"Device error {ErrorCode}: {Message}"; }
    }

    public class DeviceInfo : AckResponse
    {
        public string DeviceType { get; set; }
        public string FirmwareVersionStr { get; set; }
        public string FirmwareReleaseStr { get; set; }

        public override string ToString() { return $"Device {DeviceType}, firmware {FirmwareVersionStr} ({FirmwareReleaseStr})"; }
    }

    public class ProjectInfo : AckResponse
    {
        public string ProjectName { get; set; }
        public uint VersionId { get; set; }
        public Guid UniqueId { get; set; }

        public override string ToString() { return $"Project '{ProjectName}', version {VersionId}, id {UniqueId}"; }
    }

    public class LicenseInfo : AckResponse
    {
        /// <summary> Objects the project needs licensed </summary>
        public uint Required { get; set; }
        /// <summary> Objects the installed licence covers </summary>
        public uint Actual { get; set; }
        /// <summary> Device unique key (20 bytes) </summary>
        public byte[] DeviceUniq { get; set; }

        public override string ToString() { return $"Licence: required {Required}, actual {Actual}"; }
    }

    public class TraceModeInfo : AckResponse
    {
        public TraceModeType TraceMode { get; set; }
        public uint Interval { get; set; }

        public override string ToString() { return $"Trace mode {TraceMode}, interval {Interval}"; }
    }

    public class HeartbeatInfo : AckResponse
    {
        /// <summary> Device clock, seconds since 1970-01-01 (device local time) </summary>
        public uint Second { get; set; }
        /// <summary> 1 Tuning, 2 Job, 3 WaitRestart, 4 WaitApply, 5 WaitLicense, 6 LimitedJob </summary>
        public byte DeviceState { get; set; }
        /// <summary> Seconds left before an uploaded project is rolled back (WaitApply) </summary>
        public uint CanceledTime { get; set; }

        public override string ToString() { return $"Heartbeat: state {DeviceState}, clock {Second}, {CanceledTime} s left"; }
    }

    public class FileResponse : AckResponse
    {
        public ushort FileType { get; set; }
        public Stream Data { get; set; }

        public override string ToString() { return $"File {FileType}, {Data?.Length ?? 0} bytes"; }
    }

    public class TagParameterInfo : AckResponse
    {
        public ushort TagID { get; set; }
        public byte ParamNum { get; set; }
        public ProcessValue ParamValue { get; set; }

        public override string ToString() { return $"Parameter {TagID}.{ParamNum} = {ParamValue}"; }
    }

    public class LinkPrepInfo : AckResponse
    {
        public ushort LinkID { get; set; }
        /// <summary> Bit 0: inversion </summary>
        public byte PrepFlags { get; set; }
        public ushort QualityMask { get; set; }

        public override string ToString() { return $"Link {LinkID}: flags 0x{PrepFlags:X2}, quality mask 0x{QualityMask:X4}"; }
    }

    public class LinkForcedInfo : AckResponse
    {
        public ushort LinkID { get; set; }
        public ProcessValue ParamValue { get; set; }
        /// <summary> The value is forced </summary>
        public bool SetFlag { get; set; }

        public override string ToString() { return $"Link {LinkID} = {ParamValue}{(SetFlag ? " (forced)" : string.Empty)}"; }
    }

    public class TracePausedInfo : AckResponse
    {
        /// <summary> Tag the trace pauses on (0: none) </summary>
        public ushort TagID { get; set; }

        public override string ToString() { return $"Trace paused on tag {TagID}"; }
    }

    /// <summary> Push: the value of a link </summary>
    public class TraceLinker : AckResponse
    {
        public ushort ID { get; set; }
        public string FullStringValue { get; set; }
        /// <summary> 0 good; bit 0 overflow, bit 1 source, bit 2 algorithm, bit 3 forced </summary>
        public ushort Quality { get; set; }

        public override string ToString() { return $"Link {ID} = {FullStringValue}, quality 0x{Quality:X2}"; }
    }

    /// <summary> Push: the tag the device executes (or pauses on) </summary>
    public class TraceTagResponse : AckResponse
    {
        public ushort TagID { get; set; }
        public bool Paused { get; set; }

        public override string ToString() { return $"Tag {TagID}{(Paused ? " paused" : string.Empty)}"; }
    }

    /// <summary> Notification: free text from the device or the link </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    /// <summary> Notification: a push from the device </summary>
    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(ResponseObject data) { Data = data; }
        public ResponseObject Data { get; }
    }

    /// <summary> Notification: the link opened or closed </summary>
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(bool isOpen) { IsOpen = isOpen; }
        public bool IsOpen { get; }
    }
}
