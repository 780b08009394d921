// IxmeDex.Translator: the link between the program and the controller device.
//
// Wire format (this project's own; the device stand-in in stubs/Device speaks it too):
// - TCP. The program connects; the device greets each connection with a Hello push, and only
//   then is the link open (ConnectionEventArgs IsOpen = true).
// - Frame, little-endian: u32 length of the rest | u8 kind (0 request, 1 reply, 2 push) |
//   u16 sequence number | u8 code | payload. A reply carries the sequence number of its request;
//   pushes carry 0. Codes: ExSysCode (ExSysProtocol.cs).
// - Payload items: u8, u16, u32, i32; str = u16 byte count + UTF-8; guid = 16 bytes;
//   blob = u32 byte count + bytes; value = u8 data type (ValueTypes) + str text.
// - Reply code: Complete (0x00, empty) when a command was carried out; Error (0xFF: u16 code,
//   str text) when it was refused; otherwise the request's own code with its data:
//     GetDeviceInfo    str type, str firmware version, str firmware release
//     GetProjectInfo   str name, u32 version id, guid unique id
//     GetLicenseInfo   u32 required, u32 actual, blob device unique key (20 bytes)
//     GetDeviceState   u32 clock (s since 1970, device local), u8 state, u32 seconds to rollback
//     TraceModeInfo    u8 TraceModeType, u32 interval
//     TracePaused      u16 tag the trace pauses on (0 none)
//     DownloadFile     u16 file type, blob file
//     GetParameter     u16 tag, u8 parameter number, value
//     GetPrepConnection  u16 link, u8 prep flags, u16 quality mask
//     GetForcedCon     u16 link, value, u8 forced flag
// - Request data: TraceByTagOn/TraceByTimeOn u32 interval (ms); TracePaused/TracePassTo u16 tag;
//   ConfigCtrlCmd u8 CTRL_CMD_TP; UploadFile u16 FILE_TYPE + blob; DownloadFile u16 FILE_TYPE;
//   GetParameter u16 tag + u8 number; SetParameter the same + value; Get/ResetForcedCon and
//   GetPrepConnection u16 link; SetForcedCon u16 link + value; SetPrepConnection u16 link +
//   u8 flags + u16 mask. The others carry nothing.
// - Pushes: TraceLinker (u16 link, str value, u16 quality), TraceTag (u16 tag, u8 paused),
//   Message (str), Hello (str).
// - Trace: TraceRealtimeOn runs whole cycles continuously, TraceByTimeOn one cycle per interval,
//   TraceByTagOn one tag per interval; each tag run pushes TraceTag and the TraceLinker values of
//   the links it feeds. TracePaused sets the tag to pause on (0 clears it) and resumes a paused
//   trace; TraceNextStep runs one tag and pauses on the next; TracePassTo runs on to a tag and
//   pauses there (a TraceTag push with paused = 1).
// - Every request gets a ResponseObject, never null: after the reply timeout, or without a link,
//   a plain ResponseObject whose text says what happened.
// - A link that drops (not by Disconnect) is reported closed and reconnected every second.

using IxmeDex.DbAccess;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace IxmeDex.Translator
{
    /// <summary>
    /// Client side of the device protocol. Notifications (MessageEventArgs, ResponseEventArgs,
    /// ConnectionEventArgs) go to the handler given to the constructor, on a background thread.
    /// </summary>
    public class ExSysApplication : IDisposable
    {
        private const int RECONNECT_MS = 1000;
        /// <summary> The open notification waits this long after the connect, so that the caller of
        /// ConnectByAddess has finished its own set-up (it marks itself connecting only afterwards) </summary>
        private const int OPEN_SETTLE_MS = 100;

        private class Session
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public DateTime Started = DateTime.UtcNow;
            public readonly object WriteLock = new object();
            public bool Open;
            public bool Closed;
        }

        private class Pending
        {
            public ExSysCode Code;
            public Session Session;
            public TaskCompletionSource<ResponseObject> Reply = new TaskCompletionSource<ResponseObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly int replyTimeoutMs;
        private readonly EventHandler notify;
        private readonly object sync = new object();
        private readonly ConcurrentDictionary<ushort, Pending> pending = new ConcurrentDictionary<ushort, Pending>();
        private int seq;
        private Session session;
        private string host;
        private ushort port;
        private CancellationTokenSource keepLink;
        private bool disposed;

        /// <param name="replyTimeoutMs">How long a request waits for its reply (also the connect timeout)</param>
        /// <param name="notify">Receives the notifications</param>
        public ExSysApplication(int replyTimeoutMs, EventHandler notify)
        {
            this.replyTimeoutMs = replyTimeoutMs;
            this.notify = notify;
        }

        /// <summary>
        /// Connects to the device. Throws when the device cannot be reached; otherwise the link
        /// opens (ConnectionEventArgs IsOpen) when the device's greeting arrives.
        /// </summary>
        public void ConnectByAddess(string ip, ushort port)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ExSysApplication));
            Disconnect();
            TcpClient client = Connect(ip, port);
            CancellationTokenSource cts = new CancellationTokenSource();
            lock (sync)
            {
                host = ip;
                this.port = port;
                keepLink = cts;
            }
            StartSession(client, cts.Token);
        }

        /// <summary> Closes the link and stops reconnecting; a link that was open is reported closed at once </summary>
        public void Disconnect()
        {
            Session s;
            lock (sync)
            {
                keepLink?.Cancel();
                keepLink = null;
                s = session;
                session = null;
            }
            if (s != null)
                Close(s, null);
        }

        public void Dispose()
        {
            disposed = true;
            Disconnect();
        }

        #region Requests

        public ResponseObject GetDeviceInfoSync() { return RequestSync(ExSysCode.GetDeviceInfo, null); }
        public ResponseObject GetProjectInfoSync() { return RequestSync(ExSysCode.GetProjectInfo, null); }
        public ResponseObject GetLicenseInfoSync() { return RequestSync(ExSysCode.GetLicenseInfo, null); }
        public ResponseObject GetDeviceStateSync() { return RequestSync(ExSysCode.GetDeviceState, null); }
        public ResponseObject TraceModeInfoSync() { return RequestSync(ExSysCode.TraceModeInfo, null); }
        public ResponseObject TraceRealtimeOnSync() { return RequestSync(ExSysCode.TraceRealtimeOn, null); }
        public ResponseObject TraceByTagOnSync(uint interval) { return RequestSync(ExSysCode.TraceByTagOn, new ExSysWriter().U32(interval).ToArray()); }
        public ResponseObject TraceByTimeOnSync(uint interval) { return RequestSync(ExSysCode.TraceByTimeOn, new ExSysWriter().U32(interval).ToArray()); }
        public ResponseObject TraceOffSync() { return RequestSync(ExSysCode.TraceOff, null); }

        public ResponseObject UploadFileSync(ushort fileType, Stream data)
        {
            MemoryStream ms = new MemoryStream();
            data.CopyTo(ms);
            return RequestSync(ExSysCode.UploadFile, new ExSysWriter().U16(fileType).Blob(ms.ToArray()).ToArray());
        }

        public ResponseObject DownloadFileSync(ushort fileType) { return RequestSync(ExSysCode.DownloadFile, new ExSysWriter().U16(fileType).ToArray()); }
        public ResponseObject GetParameterSync(ushort tagId, byte paramNum) { return RequestSync(ExSysCode.GetParameter, new ExSysWriter().U16(tagId).U8(paramNum).ToArray()); }

        public ResponseObject SetParameterSync(ushort tagId, byte paramNum, DataValue value)
        {
            ProcessValue v = ProcessValueFactory.CreateProcessValue(value);
            if (v == null)
                return new ResponseObject("SetParameter: no value");
            return RequestSync(ExSysCode.SetParameter, new ExSysWriter().U16(tagId).U8(paramNum).Value((byte)v.DataType, v.Value).ToArray());
        }

        public ResponseObject GetPrepConnectionSync(ushort linkId) { return RequestSync(ExSysCode.GetPrepConnection, new ExSysWriter().U16(linkId).ToArray()); }
        public ResponseObject SetPrepConnectionSync(ushort linkId, byte prepFlags, ushort qualityMask) { return RequestSync(ExSysCode.SetPrepConnection, new ExSysWriter().U16(linkId).U8(prepFlags).U16(qualityMask).ToArray()); }
        public ResponseObject GetForcedConSync(ushort linkId) { return RequestSync(ExSysCode.GetForcedCon, new ExSysWriter().U16(linkId).ToArray()); }
        public ResponseObject SetForcedConSync(ushort linkId, ProcessValue value) { return value == null ? new ResponseObject("SetForcedCon: no value") : RequestSync(ExSysCode.SetForcedCon, ForcedPayload(linkId, value)); }
        public ResponseObject ResetForcedConSync(ushort linkId) { return RequestSync(ExSysCode.ResetForcedCon, new ExSysWriter().U16(linkId).ToArray()); }

        public Task<ResponseObject> GetDeviceInfoAsync() { return RequestAsync(ExSysCode.GetDeviceInfo, null); }
        public Task<ResponseObject> GetProjectInfoAsync() { return RequestAsync(ExSysCode.GetProjectInfo, null); }
        public Task<ResponseObject> GetDeviceStateAsync() { return RequestAsync(ExSysCode.GetDeviceState, null); }
        public Task<ResponseObject> DeviceRestartAsync() { return RequestAsync(ExSysCode.DeviceRestart, null); }
        public Task<ResponseObject> ConfigCtrlCmdAsync(byte cmd) { return RequestAsync(ExSysCode.ConfigCtrlCmd, new ExSysWriter().U8(cmd).ToArray()); }
        public Task<ResponseObject> GetForcedConAsync(ushort linkId) { return RequestAsync(ExSysCode.GetForcedCon, new ExSysWriter().U16(linkId).ToArray()); }
        public Task<ResponseObject> SetForcedConAsync(ushort linkId, ProcessValue value) { return value == null ? Task.FromResult(new ResponseObject("SetForcedCon: no value")) : RequestAsync(ExSysCode.SetForcedCon, ForcedPayload(linkId, value)); }
        public Task<ResponseObject> ResetForcedConAsync(ushort linkId) { return RequestAsync(ExSysCode.ResetForcedCon, new ExSysWriter().U16(linkId).ToArray()); }
        public Task<ResponseObject> TraceNextStepAsync() { return RequestAsync(ExSysCode.TraceNextStep, null); }
        public Task<ResponseObject> TracePausedAsync(ushort tagId) { return RequestAsync(ExSysCode.TracePaused, new ExSysWriter().U16(tagId).ToArray()); }
        public Task<ResponseObject> TracePassToAsync(ushort tagId) { return RequestAsync(ExSysCode.TracePassTo, new ExSysWriter().U16(tagId).ToArray()); }

        private static byte[] ForcedPayload(ushort linkId, ProcessValue value)
        {
            return new ExSysWriter().U16(linkId).Value((byte)value.DataType, value.Value).ToArray();
        }

        #endregion

        #region Transport

        private TcpClient Connect(string ip, ushort port)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                if (!client.ConnectAsync(ip, port).Wait(replyTimeoutMs))
                    throw new TimeoutException($"No answer from {ip}:{port} within {replyTimeoutMs} ms");
                return client;
            }
            catch (Exception e)
            {
                client.Dispose();
                Exception inner = (e as AggregateException)?.GetBaseException() ?? e;
                throw new IOException($"Cannot connect to {ip}:{port}: {inner.Message}", inner);
            }
        }

        private void StartSession(TcpClient client, CancellationToken keep)
        {
            Session s = new Session { Client = client, Stream = client.GetStream() };
            lock (sync)
            {
                if (keep.IsCancellationRequested || session != null)
                {
                    client.Dispose();
                    return;
                }
                session = s;
            }
            new Thread(() => ReadLoop(s, keep)) { IsBackground = true, Name = "ExSys link" }.Start();
        }

        private void ReadLoop(Session s, CancellationToken keep)
        {
            string reason = "closed by the device";
            try
            {
                ExSysFrame frame;
                while ((frame = ExSysFrame.Read(s.Stream)) != null)
                {
                    if (frame.Kind == ExSysFrameKind.Reply)
                    {
                        if (pending.TryRemove(frame.Seq, out Pending p))
                            p.Reply.TrySetResult(Decode(frame, p.Code));
                    }
                    else if (frame.Kind == ExSysFrameKind.Push)
                    {
                        OnPush(s, frame);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidDataException)
            {
                reason = e.Message;
            }

            bool reconnect;
            lock (sync)
            {
                reconnect = session == s && !keep.IsCancellationRequested;
                if (session == s)
                    session = null;
            }
            if (Close(s, reason) && reconnect)
                Task.Run(() => Reconnect(keep));
        }

        /// <summary> Ends a session once; returns false when it was already closed </summary>
        private bool Close(Session s, string reason)
        {
            bool wasOpen;
            lock (sync)
            {
                if (s.Closed)
                    return false;
                s.Closed = true;
                wasOpen = s.Open;
            }
            s.Client.Dispose();
            foreach (var item in pending)
            {
                if (item.Value.Session == s && pending.TryRemove(item.Key, out Pending p))
                    p.Reply.TrySetResult(new ResponseObject($"{p.Code}: the link closed before the reply"));
            }
            if (reason != null)
                Raise(new MessageEventArgs($"Link to {host}:{port} lost: {reason}"));
            if (wasOpen)
                Raise(new ConnectionEventArgs(false));
            return true;
        }

        private async Task Reconnect(CancellationToken keep)
        {
            while (!keep.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(RECONNECT_MS, keep).ConfigureAwait(false);
                    StartSession(Connect(host, port), keep);
                    return;
                }
                catch (OperationCanceledException) { return; }
                catch (IOException) { }
            }
        }

        private void OnPush(Session s, ExSysFrame frame)
        {
            ExSysReader r = new ExSysReader(frame.Payload);
            switch (frame.Code)
            {
                case ExSysCode.Hello:
                    Raise(new MessageEventArgs(r.Str()));
                    int settle = OPEN_SETTLE_MS - (int)(DateTime.UtcNow - s.Started).TotalMilliseconds;
                    if (settle > 0)
                        Thread.Sleep(settle);
                    lock (sync)
                    {
                        if (s.Closed || s.Open)
                            return;
                        s.Open = true;
                    }
                    Raise(new ConnectionEventArgs(true));
                    break;
                case ExSysCode.Message:
                    Raise(new MessageEventArgs(r.Str()));
                    break;
                case ExSysCode.TraceLinker:
                    Raise(new ResponseEventArgs(new TraceLinker { ID = r.U16(), FullStringValue = r.Str(), Quality = r.U16() }));
                    break;
                case ExSysCode.TraceTag:
                    Raise(new ResponseEventArgs(new TraceTagResponse { TagID = r.U16(), Paused = r.U8() != 0 }));
                    break;
            }
        }

        private void Raise(EventArgs e)
        {
            notify?.Invoke(this, e);
        }

        private Task<ResponseObject> Send(ExSysCode code, byte[] payload, out ushort number)
        {
            number = 0;
            Session s;
            lock (sync)
                s = session != null && session.Open ? session : null;
            if (s == null)
                return Task.FromResult(new ResponseObject($"{code}: not connected to the device"));

            number = (ushort)Interlocked.Increment(ref seq);
            Pending p = new Pending { Code = code, Session = s };
            pending[number] = p;
            try
            {
                byte[] bytes = new ExSysFrame(ExSysFrameKind.Request, number, code, payload).ToBytes();
                lock (s.WriteLock)
                    s.Stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                pending.TryRemove(number, out _);
                return Task.FromResult(new ResponseObject($"{code}: sending failed: {e.Message}"));
            }
            return p.Reply.Task;
        }

        private ResponseObject RequestSync(ExSysCode code, byte[] payload)
        {
            Task<ResponseObject> reply = Send(code, payload, out ushort number);
            if (reply.Wait(replyTimeoutMs))
                return reply.Result;
            return TimedOut(code, number);
        }

        private async Task<ResponseObject> RequestAsync(ExSysCode code, byte[] payload)
        {
            Task<ResponseObject> reply = Send(code, payload, out ushort number);
            if (await Task.WhenAny(reply, Task.Delay(replyTimeoutMs)).ConfigureAwait(false) == reply)
                return reply.Result;
            return TimedOut(code, number);
        }

        private ResponseObject TimedOut(ExSysCode code, ushort number)
        {
            if (pending.TryRemove(number, out Pending p))
                p.Reply.TrySetResult(null);
            return new ResponseObject($"{code}: no reply from the device within {replyTimeoutMs} ms");
        }

        private static ResponseObject Decode(ExSysFrame frame, ExSysCode request)
        {
            ExSysReader r = new ExSysReader(frame.Payload);
            try
            {
                switch (frame.Code)
                {
                    case ExSysCode.Complete:
                        return new CompleteOperation();
                    case ExSysCode.Error:
                        return new ErrorResponse { ErrorCode = r.U16(), Message = r.Str() };
                }
                if (frame.Code != request)
                    return new ResponseObject($"{request}: unexpected reply {frame.Code}");
                switch (frame.Code)
                {
                    case ExSysCode.GetDeviceInfo:
                        return new DeviceInfo { DeviceType = r.Str(), FirmwareVersionStr = r.Str(), FirmwareReleaseStr = r.Str() };
                    case ExSysCode.GetProjectInfo:
                        return new ProjectInfo { ProjectName = r.Str(), VersionId = r.U32(), UniqueId = r.Guid() };
                    case ExSysCode.GetLicenseInfo:
                        return new LicenseInfo { Required = r.U32(), Actual = r.U32(), DeviceUniq = r.Blob() };
                    case ExSysCode.GetDeviceState:
                        return new HeartbeatInfo { Second = r.U32(), DeviceState = r.U8(), CanceledTime = r.U32() };
                    case ExSysCode.TraceModeInfo:
                        return new TraceModeInfo { TraceMode = (TraceModeType)r.U8(), Interval = r.U32() };
                    case ExSysCode.TracePaused:
                        return new TracePausedInfo { TagID = r.U16() };
                    case ExSysCode.DownloadFile:
                        return new FileResponse { FileType = r.U16(), Data = new MemoryStream(r.Blob()) };
                    case ExSysCode.GetParameter:
                        return new TagParameterInfo { TagID = r.U16(), ParamNum = r.U8(), ParamValue = ReadValue(r) };
                    case ExSysCode.GetPrepConnection:
                        return new LinkPrepInfo { LinkID = r.U16(), PrepFlags = r.U8(), QualityMask = r.U16() };
                    case ExSysCode.GetForcedCon:
                        return new LinkForcedInfo { LinkID = r.U16(), ParamValue = ReadValue(r), SetFlag = r.U8() != 0 };
                }
                return new ResponseObject($"{request}: unexpected reply {frame.Code}");
            }
            catch (Exception e) when (e is EndOfStreamException || e is OverflowException)
            {
                return new ResponseObject($"{request}: broken reply ({e.Message})");
            }
        }

        private static ProcessValue ReadValue(ExSysReader r)
        {
            ValueTypes type = (ValueTypes)r.U8();
            return new ProcessValue(r.Str(), type);
        }

        #endregion
    }
}
