/*
 * Emulates a device behind a loopback TCP server: each accepted client gets a thread that answers
 * request frames through Handle under the shared sync lock, running any after-action once the
 * reply is written. Each client's WriteLock keeps replies and trace pushes from interleaving. An
 * uploaded project waits in WAIT_APPLY until commit keeps it or rollback, or the 60-second
 * deadline checked on each request and tick, restores the snapshot. A trace thread ticks every 50
 * ms, stepping through tags and pushing link values until a pause or pass-to tag stops it.
 */
using IxmeDex.Translator;
using IxmeDex.Translator.ExSysStruct;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace ZalbeVik.Device
{
    /// <summary> The stand-in device: its state and the protocol server (see Program.cs) </summary>
    public class DeviceServer
    {
        private const byte TUNING = 1, JOB = 2, WAIT_APPLY = 4;
        private const int APPLY_SECONDS = 60;
        private const int TICK_MS = 50;
        private const int REALTIME_MS = 500;

        private const ushort ERR_NO_PROJECT = 1, ERR_UNKNOWN = 2, ERR_REFUSED = 3, ERR_BAD_REQUEST = 4, ERR_STATE = 5;

        private class Client
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public readonly object WriteLock = new object();
        }

        /// <summary> What a rollback returns to </summary>
        private class Snapshot
        {
            public ProjectConfiguration Project;
            public byte State;
            public Dictionary<(ushort, byte), (byte, string)> Parameters;
            public Dictionary<ushort, (byte, ushort)> Prep;
        }

        private readonly string deviceType;
        private readonly string firmware;
        private readonly byte[] deviceKey = RandomNumberGenerator.GetBytes(64);
        private readonly object sync = new object();
        private readonly List<Client> clients = new List<Client>();
        private TcpListener listener;
        private Thread traceThread;
        private volatile bool running;

        // Device state, under sync
        private ProjectConfiguration project;
        private byte state = TUNING;
        private Snapshot previous;
        private DateTime applyDeadline;
        private Dictionary<(ushort, byte), (byte, string)> parameters = new Dictionary<(ushort, byte), (byte, string)>();
        private Dictionary<ushort, (byte, ushort)> prep = new Dictionary<ushort, (byte, ushort)>();
        private readonly Dictionary<ushort, (byte, string)> forced = new Dictionary<ushort, (byte, string)>();
        private readonly Dictionary<ushort, string> lastValues = new Dictionary<ushort, string>();

        // Trace, under sync
        private TraceModeType traceMode = TraceModeType.NoneMode;
        private uint traceInterval;
        private DateTime nextRun;
        private int position;
        private uint cycle;
        private ushort pauseTag;
        private ushort passToTag;
        private bool paused;
        private bool skipBreakOnce;

        public DeviceServer(string deviceType, string firmware)
        {
            this.deviceType = deviceType;
            this.firmware = firmware;
        }

        public int Port { get; private set; }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "Device accept" }.Start();
            traceThread = new Thread(TraceLoop) { IsBackground = true, Name = "Device trace" };
            traceThread.Start();
        }

        public void Stop()
        {
            running = false;
            listener?.Stop();
            DropClients();
            traceThread?.Join();
        }

        private void DropClients()
        {
            lock (sync)
            {
                foreach (Client c in clients)
                    c.Tcp.Dispose();
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { return; }
                tcp.NoDelay = true;
                Client c = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                lock (sync)
                    clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "Device client" }.Start();
            }
        }

        private void Serve(Client c)
        {
            try
            {
                Send(c, new ExSysFrame(ExSysFrameKind.Push, 0, ExSysCode.Hello, new ExSysWriter().Str($"Device {deviceType} firmware {firmware} connected").ToArray()));
                ExSysFrame request;
                while ((request = ExSysFrame.Read(c.Stream)) != null)
                {
                    if (request.Kind != ExSysFrameKind.Request)
                        continue;
                    ExSysFrame reply;
                    try
                    {
                        reply = Handle(request, out Action after);
                        Send(c, reply);
                        after?.Invoke();
                    }
                    catch (EndOfStreamException)
                    {
                        Send(c, Error(request, ERR_BAD_REQUEST, $"Request {request.Code} is too short"));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidDataException)
            {
            }
            lock (sync)
                clients.Remove(c);
            c.Tcp.Dispose();
        }

        private static void Send(Client c, ExSysFrame frame)
        {
            byte[] bytes = frame.ToBytes();
            lock (c.WriteLock)
                c.Stream.Write(bytes, 0, bytes.Length);
        }

        private void Push(ExSysCode code, byte[] payload)
        {
            ExSysFrame frame = new ExSysFrame(ExSysFrameKind.Push, 0, code, payload);
            Client[] all;
            lock (sync)
                all = clients.ToArray();
            foreach (Client c in all)
            {
                try { Send(c, frame); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        private static ExSysFrame Reply(ExSysFrame request, ExSysWriter data)
        {
            return new ExSysFrame(ExSysFrameKind.Reply, request.Seq, request.Code, data.ToArray());
        }

        private static ExSysFrame Complete(ExSysFrame request)
        {
            return new ExSysFrame(ExSysFrameKind.Reply, request.Seq, ExSysCode.Complete, null);
        }

        private static ExSysFrame Error(ExSysFrame request, ushort code, string text)
        {
            return new ExSysFrame(ExSysFrameKind.Reply, request.Seq, ExSysCode.Error, new ExSysWriter().U16(code).Str(text).ToArray());
        }

        /// <summary> Answers one request; after runs once the reply is sent </summary>
        private ExSysFrame Handle(ExSysFrame rq, out Action after)
        {
            after = null;
            ExSysReader r = new ExSysReader(rq.Payload);
            lock (sync)
            {
                CheckApplyTimeout();
                switch (rq.Code)
                {
                    case ExSysCode.GetDeviceInfo:
                        return Reply(rq, new ExSysWriter().Str(deviceType).Str(firmware).Str("stand-in"));
                    case ExSysCode.GetProjectInfo:
                        return Reply(rq, new ExSysWriter().Str(project?.FileName ?? string.Empty).U32(project?.VersionId ?? 0).Guid(project?.UniqueId ?? Guid.Empty));
                    case ExSysCode.GetLicenseInfo:
                        // No licence is ever installed: Actual stays below Required.
                        return Reply(rq, new ExSysWriter().U32((uint)Math.Max(1, project?.Tags.Count ?? 0)).U32(0).Blob(SHA1.HashData(deviceKey)));
                    case ExSysCode.GetDeviceState:
                        uint left = state == WAIT_APPLY ? (uint)Math.Max(0, Math.Ceiling((applyDeadline - DateTime.UtcNow).TotalSeconds)) : 0;
                        return Reply(rq, new ExSysWriter().U32((uint)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds).U8(state).U32(left));
                    case ExSysCode.TraceModeInfo:
                        return Reply(rq, new ExSysWriter().U8((byte)traceMode).U32(traceInterval));
                    case ExSysCode.TraceRealtimeOn:
                        return SetTrace(rq, TraceModeType.RealtimeMode, 0);
                    case ExSysCode.TraceByTagOn:
                        return SetTrace(rq, TraceModeType.TagMode, r.U32());
                    case ExSysCode.TraceByTimeOn:
                        return SetTrace(rq, TraceModeType.TimeMode, r.U32());
                    case ExSysCode.TraceOff:
                        return SetTrace(rq, TraceModeType.NoneMode, 0);
                    case ExSysCode.TraceNextStep:
                        if (project == null || project.Tags.Count == 0)
                            return Error(rq, ERR_NO_PROJECT, "No project to step");
                        skipBreakOnce = true;
                        paused = false;
                        Step(true);
                        if (!paused)
                            PauseAt(project.Tags[position].ID);
                        return Complete(rq);
                    case ExSysCode.TracePaused:
                        pauseTag = r.U16();
                        if (paused)
                        {
                            paused = false;
                            skipBreakOnce = true;
                        }
                        return Reply(rq, new ExSysWriter().U16(pauseTag));
                    case ExSysCode.TracePassTo:
                        ushort to = r.U16();
                        if (project == null || !project.Tags.Any(t => t.ID == to))
                            return Error(rq, ERR_UNKNOWN, $"No tag {to}");
                        passToTag = to;
                        if (paused)
                        {
                            paused = false;
                            skipBreakOnce = true;
                        }
                        return Complete(rq);
                    case ExSysCode.DeviceRestart:
                        after = Restart;
                        return Complete(rq);
                    case ExSysCode.ConfigCtrlCmd:
                        return Control(rq, r.U8());
                    case ExSysCode.UploadFile:
                        return Upload(rq, r.U16(), r.Blob());
                    case ExSysCode.DownloadFile:
                        ushort fileType = r.U16();
                        if (fileType != (ushort)FILE_TYPE.DEV_KEY_5)
                            return Error(rq, ERR_BAD_REQUEST, $"File type {fileType} cannot be downloaded");
                        return Reply(rq, new ExSysWriter().U16(fileType).Blob(deviceKey));
                    case ExSysCode.GetParameter:
                    {
                        ushort tag = r.U16();
                        byte num = r.U8();
                        if (!parameters.TryGetValue((tag, num), out var v))
                            return Error(rq, ERR_UNKNOWN, $"No parameter {num} on tag {tag}");
                        return Reply(rq, new ExSysWriter().U16(tag).U8(num).Value(v.Item1, v.Item2));
                    }
                    case ExSysCode.SetParameter:
                    {
                        ushort tag = r.U16();
                        byte num = r.U8();
                        byte type = r.U8();
                        string value = r.Str();
                        if (!parameters.ContainsKey((tag, num)))
                            return Error(rq, ERR_UNKNOWN, $"No parameter {num} on tag {tag}");
                        parameters[(tag, num)] = (type, value);
                        return Complete(rq);
                    }
                    case ExSysCode.GetPrepConnection:
                    {
                        ushort link = r.U16();
                        if (!prep.TryGetValue(link, out var p))
                            return Error(rq, ERR_UNKNOWN, $"No link {link}");
                        return Reply(rq, new ExSysWriter().U16(link).U8(p.Item1).U16(p.Item2));
                    }
                    case ExSysCode.SetPrepConnection:
                    {
                        ushort link = r.U16();
                        byte flags = r.U8();
                        ushort mask = r.U16();
                        if (!prep.ContainsKey(link))
                            return Error(rq, ERR_UNKNOWN, $"No link {link}");
                        prep[link] = (flags, mask);
                        return Complete(rq);
                    }
                    case ExSysCode.GetForcedCon:
                    {
                        ProjectConfiguration.LinkConfig link = FindLink(r.U16());
                        if (link == null)
                            return Error(rq, ERR_UNKNOWN, "No such link");
                        bool isForced = forced.TryGetValue(link.ID, out var f);
                        if (!isForced)
                            f = (link.DataType, lastValues.TryGetValue(link.ID, out string last) ? last : "0");
                        return Reply(rq, new ExSysWriter().U16(link.ID).Value(f.Item1, f.Item2).U8(isForced ? (byte)1 : (byte)0));
                    }
                    case ExSysCode.SetForcedCon:
                    {
                        ProjectConfiguration.LinkConfig link = FindLink(r.U16());
                        byte type = r.U8();
                        string value = r.Str();
                        if (link == null)
                            return Error(rq, ERR_UNKNOWN, "No such link");
                        forced[link.ID] = (type, value);
                        return Complete(rq);
                    }
                    case ExSysCode.ResetForcedCon:
                    {
                        ProjectConfiguration.LinkConfig link = FindLink(r.U16());
                        if (link == null)
                            return Error(rq, ERR_UNKNOWN, "No such link");
                        forced.Remove(link.ID);
                        return Complete(rq);
                    }
                }
            }
            return Error(rq, ERR_BAD_REQUEST, $"Unknown request {rq.Code}");
        }

        private ProjectConfiguration.LinkConfig FindLink(ushort id)
        {
            return project?.Links.FirstOrDefault(l => l.ID == id);
        }

        private ExSysFrame SetTrace(ExSysFrame rq, TraceModeType mode, uint interval)
        {
            if (mode != TraceModeType.NoneMode && mode != TraceModeType.RealtimeMode && interval == 0)
                return Error(rq, ERR_BAD_REQUEST, "The trace interval must not be 0");
            traceMode = mode;
            traceInterval = interval;
            paused = false;
            // A pause tag set before the mode stays; switching the trace off forgets it.
            if (mode == TraceModeType.NoneMode)
            {
                pauseTag = 0;
                passToTag = 0;
            }
            nextRun = DateTime.UtcNow;
            return Complete(rq);
        }

        private ExSysFrame Control(ExSysFrame rq, byte cmd)
        {
            if (state != WAIT_APPLY)
                return Error(rq, ERR_STATE, "No uploaded project waits to be applied");
            switch (cmd)
            {
                case (byte)CTRL_CMD_TP.CTRL_COMMIT:
                    state = JOB;
                    previous = null;
                    return Complete(rq);
                case (byte)CTRL_CMD_TP.CTRL_ROLLBACK:
                    Rollback();
                    return Complete(rq);
            }
            return Error(rq, ERR_BAD_REQUEST, $"Unknown control command {cmd}");
        }

        private ExSysFrame Upload(ExSysFrame rq, ushort fileType, byte[] data)
        {
            if (fileType == (ushort)FILE_TYPE.LIC_6)
                return Error(rq, ERR_REFUSED, "Licence refused: it is not valid for this device");
            if (fileType != (ushort)FILE_TYPE.PRJ_1)
                return Error(rq, ERR_BAD_REQUEST, $"File type {fileType} cannot be uploaded");
            ProjectConfiguration cfg;
            try
            {
                cfg = ProjectConfiguration.Read(new MemoryStream(data));
            }
            catch (InvalidDataException e)
            {
                return Error(rq, ERR_REFUSED, $"Project refused: {e.Message}");
            }
            if (state != WAIT_APPLY)
                previous = new Snapshot { Project = project, State = state, Parameters = parameters, Prep = prep };
            Load(cfg);
            state = WAIT_APPLY;
            applyDeadline = DateTime.UtcNow.AddSeconds(APPLY_SECONDS);
            return Complete(rq);
        }

        private void Load(ProjectConfiguration cfg)
        {
            project = cfg;
            parameters = new Dictionary<(ushort, byte), (byte, string)>();
            prep = new Dictionary<ushort, (byte, ushort)>();
            if (cfg != null)
            {
                foreach (var t in cfg.Tags)
                    foreach (var p in t.Parameters)
                        parameters[(t.ID, p.Num)] = (p.DataType, p.Value);
                foreach (var l in cfg.Links)
                    prep[l.ID] = (l.PrepFlags, l.QualityMask);
            }
            forced.Clear();
            lastValues.Clear();
            position = 0;
            cycle = 0;
            paused = false;
            pauseTag = 0;
            passToTag = 0;
        }

        private void Rollback()
        {
            Snapshot s = previous;
            previous = null;
            project = s?.Project;
            state = s?.State ?? TUNING;
            parameters = s?.Parameters ?? new Dictionary<(ushort, byte), (byte, string)>();
            prep = s?.Prep ?? new Dictionary<ushort, (byte, ushort)>();
            forced.Clear();
            lastValues.Clear();
            position = 0;
            paused = false;
        }

        private void CheckApplyTimeout()
        {
            if (state == WAIT_APPLY && DateTime.UtcNow >= applyDeadline)
                Rollback();
        }

        /// <summary> A restart drops every link and forgets the trace and an unapplied project </summary>
        private void Restart()
        {
            lock (sync)
            {
                if (state == WAIT_APPLY)
                    Rollback();
                traceMode = TraceModeType.NoneMode;
                paused = false;
            }
            Thread.Sleep(100);
            DropClients();
        }

        private void TraceLoop()
        {
            while (running)
            {
                Thread.Sleep(TICK_MS);
                lock (sync)
                {
                    CheckApplyTimeout();
                    if (traceMode == TraceModeType.NoneMode || traceMode == TraceModeType.ManualMode || paused
                        || project == null || project.Tags.Count == 0 || DateTime.UtcNow < nextRun)
                        continue;
                    uint period = traceMode == TraceModeType.RealtimeMode ? REALTIME_MS : Math.Max(traceInterval, TICK_MS);
                    nextRun = DateTime.UtcNow.AddMilliseconds(period);
                    if (traceMode == TraceModeType.TagMode)
                    {
                        Step(false);
                    }
                    else
                    {
                        uint start = cycle;
                        while (!paused && cycle == start)
                            Step(false);
                    }
                }
            }
        }

        /// <summary>
        /// Executes the tag at the current position: pushes its tag and the values of the links
        /// it feeds, then moves on. A tag that is the pause or pass-to target stops the trace
        /// before it runs.
        /// </summary>
        private void Step(bool forceRun)
        {
            var tag = project.Tags[position];
            if (!forceRun && !skipBreakOnce && (tag.ID == pauseTag || tag.ID == passToTag))
            {
                if (tag.ID == passToTag)
                    passToTag = 0;
                PauseAt(tag.ID);
                return;
            }
            skipBreakOnce = false;
            Push(ExSysCode.TraceTag, new ExSysWriter().U16(tag.ID).U8(0).ToArray());
            foreach (var link in project.Links.Where(l => l.SourceTag == tag.ID))
            {
                string value;
                ushort quality = 0;
                if (forced.TryGetValue(link.ID, out var f))
                {
                    value = f.Item2;
                    quality = 0x08;
                }
                else
                {
                    value = ((cycle + link.ID) % 100).ToString();
                }
                lastValues[link.ID] = value;
                Push(ExSysCode.TraceLinker, new ExSysWriter().U16(link.ID).Str(value).U16(quality).ToArray());
            }
            if (++position >= project.Tags.Count)
            {
                position = 0;
                cycle++;
            }
        }

        private void PauseAt(ushort tagId)
        {
            paused = true;
            Push(ExSysCode.TraceTag, new ExSysWriter().U16(tagId).U8(1).ToArray());
        }
    }
}
