using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;

using Drawio;
using Drawio.Shapes;

using IxmeDex.DbAccess;
using IxmeDex.DOM;
using IxmeDex.Translator;

using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module.Debug
{
    /// <summary>
    /// Where the debugged project runs.
    /// </summary>
    public enum DebugerType
    {
        /// <summary> The local core (the simulator), started by the debugger itself </summary>
        Local,
        /// <summary> The device connected in the Device window </summary>
        Remote,
        /// <summary> The device's own project: stopping it ends the device link </summary>
        Project,
    }

    public enum DebugerMode
    {
        Off,
        Realtime,
        StepByTime,
        StepByTag,
        /// <summary> Real-time tracing that pauses on a chosen block </summary>
        Pause,
    }

    /// <summary>
    /// Live debugging of a document: it switches the trace of the device (or of the local core)
    /// on and off, keeps the latest trace value of each link in Association.TraceBuffer and has
    /// the links of the page shown drawn with their values.
    /// </summary>
    public class Debuger : DrawingDebuger
    {
        /// <summary> Interval of step-by-block tracing when no step time is given, in ms </summary>
        public const uint TAG_STEP_INTERVAL = 1000;
        private const int CORE_START_TIMEOUT = 15000;
        private const int CONNECT_TIMEOUT = 5000;

        /// <summary>
        /// Program of the local core: the device stand-in that the build puts next to the exe. A
        /// .dll is run through the dotnet host, on every system (so not Module.CORE_FILE_EXTENSION,
        /// whose static fields would also build the module's views off the UI thread).
        /// </summary>
        public static string CoreFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "Device.dll");

        /// <summary> Look of a link whose value has a bad quality </summary>
        private static DebugProps badQualityProps = new DebugProps();

        private readonly Editor editor;
        private readonly Communicator commDev;
        private readonly Document document;
        private readonly SynchronizationContext uiContext;
        private readonly object locker = new object();
        private readonly Dictionary<ushort, Association> links = new Dictionary<ushort, Association>();
        private readonly Dictionary<ushort, Shape> tagShapes = new Dictionary<ushort, Shape>();
        /// <summary> Link shapes of the page shown, under locker </summary>
        private readonly Dictionary<Association, List<Shape>> pageLinks = new Dictionary<Association, List<Shape>>();
        private readonly HashSet<Association> dirty = new HashSet<Association>();
        private bool refreshPosted;
        private Page activePage;
        private Shape selectedShape;
        private Process core;
        private int corePort;

        public Debuger(Editor editor, Communicator commDev, Document document, Page activePage, DebugerType type)
            : base(document)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            this.commDev = commDev ?? throw new ArgumentNullException(nameof(commDev));
            this.document = document;
            this.activePage = activePage ?? editor.ActivePage;
            Type = type;
            Mode = DebugerMode.Off;
            uiContext = SynchronizationContext.Current;

            foreach (Association a in document.Chain.Associations)
            {
                a.TraceBuffer = null;
                links[a.ID] = a;
            }
            foreach (Shape shape in document.Pages.SelectMany(p => p.Shapes))
            {
                if (shape.Data is GenericTag tag)
                    tagShapes[tag.ID] = shape.Root;
            }
            MapPageLinks();
        }

        public DebugerType Type { get; }

        public DebugerMode Mode { get; private set; }

        /// <summary> Tracing (or, for a macro template, following the main document's debugging) </summary>
        public bool IsActive { get; private set; }

        /// <summary> The selection follows the block the trace runs or pauses on </summary>
        public bool FollowShape { get; set; }

        /// <summary> The pause state changed: a pause was set or cleared, or the trace paused </summary>
        public event EventHandler OnPaused;

        /// <summary>
        /// The shape picked while debugging; its page is brought to view. The unit and link panels
        /// are told through the communicator, even of no selection.
        /// </summary>
        public override Shape SelectedShape
        {
            get => selectedShape;
            set
            {
                if (selectedShape == value)
                    return;
                selectedShape = value;
                if (value != null)
                {
                    Page page = PageOf(value);
                    if (page != null && page != activePage)
                        ActivePage = page;
                    // The marker cannot take a null shape, so only a shape is announced.
                    RaiseSelectedShapeChanged(value);
                }
                commDev.SelectSimpleShape(value);
            }
        }

        /// <summary> The page shown; setting it shows another page </summary>
        public Page ActivePage
        {
            get => activePage;
            set
            {
                if (value == null || value == activePage)
                    return;
                ActivePageChanging();
                editor.ActivePage = value;
                ActivePageChanged(value);
            }
        }

        /// <summary> Called before the editor shows another page: the debug look leaves the page </summary>
        public void ActivePageChanging()
        {
            if (activePage == null)
                return;
            RaiseActivePageChanging(activePage);
            ClearPage(activePage);
        }

        /// <summary> Called after the editor shows the page: its links are drawn with their values </summary>
        public void ActivePageChanged(Page page)
        {
            activePage = page;
            RaiseActivePageChanged(page);
            ShowPage();
        }

        /// <summary>
        /// Draws the page shown afresh, every link as current, and drops the selection so that the
        /// caller can mark it again.
        /// </summary>
        public void RestoreActivePage()
        {
            foreach (Association a in links.Values)
            {
                if (a.TraceBuffer is TraceItem item)
                    item.Active = true;
            }
            selectedShape = null;
            if (activePage == null)
                return;
            RaiseActivePageChanging(activePage);
            ClearPage(activePage);
            RaiseActivePageChanged(activePage);
            ShowPage();
        }

        /// <summary>
        /// Starts tracing in the mode given, or switches to it. The first start connects: the local
        /// core is started and gets the project; a device must be connected and run this project.
        /// A step by time needs a step above 0.
        /// </summary>
        public bool Start(DebugerMode mode, uint timeStep = 0)
        {
            TraceModeType traceMode;
            uint interval = 0;
            switch (mode)
            {
                case DebugerMode.Realtime:
                    traceMode = TraceModeType.RealtimeMode;
                    break;
                case DebugerMode.StepByTime:
                    if (timeStep == 0)
                        return false;
                    traceMode = TraceModeType.TimeMode;
                    interval = timeStep;
                    break;
                case DebugerMode.StepByTag:
                    traceMode = TraceModeType.TagMode;
                    interval = timeStep != 0 ? timeStep : TAG_STEP_INTERVAL;
                    break;
                default:
                    return false;
            }

            bool wasActive = IsActive;
            if (!wasActive)
            {
                if (!Connect())
                    return false;
                commDev.OnResponse += OnTraceData;
            }

            bool wasPaused = Mode == DebugerMode.Pause;
            if (wasPaused)
                _ = commDev.SetTracePausedAsync(0);
            commDev.SetTraceMode(traceMode, interval);
            Mode = mode;
            IsActive = true;

            if (!wasActive)
                commDev.ChangeDebugerState(true);
            if (wasPaused)
                OnPaused?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary> Switches the trace off; the local core keeps running until StopLocalCore </summary>
        public void Stop()
        {
            commDev.OnResponse -= OnTraceData;
            if (!IsActive)
                return;
            IsActive = false;
            commDev.SetTraceMode(TraceModeType.NoneMode);
            Mode = DebugerMode.Off;
            commDev.ChangeDebugerState(false);
        }

        /// <summary> Debugging of a macro template: it follows the main document, with no trace of its own </summary>
        public void VirtualStart()
        {
            if (IsActive)
                return;
            IsActive = true;
            commDev.ChangeDebugerState(true);
        }

        public void VirtualStop()
        {
            if (!IsActive)
                return;
            IsActive = false;
            Mode = DebugerMode.Off;
            commDev.ChangeDebugerState(false);
        }

        /// <summary> Ends the debugger: a core left running is ended, links lose their trace values </summary>
        public void Close()
        {
            commDev.OnResponse -= OnTraceData;
            bool wasActive = IsActive;
            IsActive = false;
            Mode = DebugerMode.Off;
            if (wasActive)
                commDev.ChangeDebugerState(false);
            StopLocalCore();

            foreach (Shape shape in document.Pages.SelectMany(p => p.Shapes))
                shape.DebugInfo = null;
            foreach (Association a in links.Values)
                a.TraceBuffer = null;
            lock (locker)
            {
                pageLinks.Clear();
                dirty.Clear();
            }
        }

        /// <summary> Runs on to the block and pauses there </summary>
        public void PassTo(ushort tagId)
        {
            if (IsActive)
                commDev.SetTracePassToAsync(tagId);
        }

        /// <summary>
        /// Real-time tracing pauses when it comes to the block. True when the device took the
        /// block; otherwise the mode goes back.
        /// </summary>
        public async Task<bool> Paused(ushort tagId)
        {
            if (!IsActive)
                return false;
            DebugerMode previous = Mode;
            Mode = DebugerMode.Pause;
            OnPaused?.Invoke(this, EventArgs.Empty);

            ushort pauseTag = await commDev.SetTracePausedAsync(tagId);
            if (pauseTag == tagId)
                return true;
            if (Mode == DebugerMode.Pause)
            {
                Mode = previous;
                OnPaused?.Invoke(this, EventArgs.Empty);
            }
            return false;
        }

        /// <summary> Runs one block and pauses on the next </summary>
        public void Step()
        {
            if (IsActive)
                commDev.SetNextStepTraceAsync();
        }

        public TemplMacroTagType MacroTagSelected()
        {
            if (selectedShape?.Data is GenericTag tag && tag.UnitType != null && tag.UnitType.Num == (ushort)TagType.MacroTag)
                return tag.UnitType as TemplMacroTagType;
            return null;
        }

        /// <summary> The look of the debug drawing: current links, older links, and links of bad quality </summary>
        public static void SetDebugRenderProperties()
        {
            DebugRender.UseOriginal = false;
            DebugRender.ActiveStroke = new SolidColorBrush(Colors.Green);
            DebugRender.ActiveFill = new SolidColorBrush(Colors.Green);
            DebugRender.InactiveStroke = new SolidColorBrush(Colors.Gray);
            DebugRender.InactiveFill = new SolidColorBrush(Colors.Gray);
            DebugRender.TvBackgroundActive = new SolidColorBrush(Colors.Green);
            DebugRender.TvForegroundActive = new SolidColorBrush(Colors.White);
            DebugRender.TvBackgroundInactive = new SolidColorBrush(Colors.Gainsboro);
            DebugRender.TvForegroundInactive = new SolidColorBrush(Colors.Black);

            badQualityProps = new DebugProps
            {
                Stroke = new SolidColorBrush(Colors.OrangeRed),
                Fill = new SolidColorBrush(Colors.OrangeRed),
                TvBackground = new SolidColorBrush(Colors.OrangeRed),
                TvForeground = new SolidColorBrush(Colors.White),
            };
        }

        #region Local core

        /// <summary> Ends the local core; the communicator lets go of it once the caller is done </summary>
        public void StopLocalCore()
        {
            Process process;
            int port;
            lock (locker)
            {
                process = core;
                port = corePort;
                core = null;
            }
            if (process == null)
                return;

            try
            {
                // The core ends when its input closes.
                process.StandardInput.Close();
            }
            catch (IOException)
            {
            }
            try
            {
                if (!process.WaitForExit(2000))
                    process.Kill(true);
                process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();

            // Communicator.Stop raises Deactivate, on which the module stops debugging: it must
            // not run inside the module's own stop.
            Post(() =>
            {
                if (commDev.CommState != StateCommExsys.Unactive && commDev.TCPPort == port)
                    commDev.Stop();
            });
        }

        private bool Connect()
        {
            if (Type == DebugerType.Local)
                return StartLocalCore();

            if (commDev.CommState != StateCommExsys.Connected)
            {
                commDev.LogService?.Error(this, Strings.DeviceStateNoConnect, null);
                return false;
            }
            return document.UniqueId.ToString().Equals(commDev.ProjectUniqueID);
        }

        /// <summary> Starts the core on a free loopback port, connects to it, uploads and commits the project </summary>
        private bool StartLocalCore()
        {
            string error = RunCore();
            if (error == null)
            {
                // The communicator's first poll after the link opens reads the device and settles
                // the trace mode; the project and the trace follow it.
                // Not disposed: a poll that is under way may still set it.
                ManualResetEventSlim polled = new ManualResetEventSlim();
                EventHandler onPoll = (s, e) => polled.Set();
                commDev.OnDeviceHeartbeat += onPoll;
                if (!commDev.Start(TypeCommExsys.Device, IPAddress.Loopback.ToString(), corePort.ToString()))
                    error = string.Empty;
                else if (!polled.Wait(CONNECT_TIMEOUT))
                    error = string.Format(Strings.CommunicationInitError, Strings.DeviceStateNoConnect);
                commDev.OnDeviceHeartbeat -= onPoll;
            }
            if (error == null)
            {
                bool loaded = false;
                EventHandler<CommunicatorEventArgs> onLoad = (s, e) => { if (e.Action == EventCommExsys.Success_Load) loaded = true; };
                commDev.OnCommunicatorEvent += onLoad;
                commDev.UploadProject(document);
                commDev.OnCommunicatorEvent -= onLoad;
                if (loaded)
                {
                    commDev.ApplyDeviceProject();
                    return true;
                }
                error = string.Empty;
            }

            // An empty error was logged by the communicator already.
            if (error.Length > 0)
                commDev.LogService?.Error(this, error, null);
            StopLocalCore();
            return false;
        }

        /// <summary> Returns null when the core listens, else why not </summary>
        private string RunCore()
        {
            if (!File.Exists(CoreFile))
                return string.Format(Strings.CommunicationInitError, new FileNotFoundException(null, CoreFile).Message);

            int port = Communicator.FreeTcpPort();
            ProcessStartInfo info = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (CoreFile.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                info.FileName = DotnetHost();
                info.ArgumentList.Add(CoreFile);
            }
            else
            {
                info.FileName = CoreFile;
            }
            info.ArgumentList.Add("--port");
            info.ArgumentList.Add(port.ToString());
            DeviceInfoCfg device = document.Data.DeviceInfo;
            if (device != null && !string.IsNullOrEmpty(device.DeviceType))
            {
                info.ArgumentList.Add("--type");
                info.ArgumentList.Add(device.DeviceType);
                info.ArgumentList.Add("--firmware");
                info.ArgumentList.Add($"{device.Version >> 16}.{device.Version & 0xFFFF}");
            }

            Process process = new Process { StartInfo = info };
            StringBuilder errors = new StringBuilder();
            bool listening = false;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null || e.Data.Contains("listening"))
                {
                    listening |= e.Data != null;
                    ready.Set();
                }
            };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                process.Dispose();
                return string.Format(Strings.CommunicationInitError, e.Message);
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            lock (locker)
            {
                core = process;
                corePort = port;
            }

            if (ready.Wait(CORE_START_TIMEOUT) && listening)
                return null;
            // Lets the last error lines come in.
            process.WaitForExit(500);
            lock (errors)
                return string.Format(Strings.CommunicationInitError, errors.Length > 0 ? errors.ToString().Trim() : CoreFile);
        }

        /// <summary> The dotnet host of the runtime this program runs on, else the one on the path </summary>
        private static string DotnetHost()
        {
            string root = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", ".."));
            string host = Path.Combine(root, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
            return File.Exists(host) ? host : "dotnet";
        }

        #endregion

        #region Trace

        /// <summary>
        /// Trace pushes, on the link's thread. A link value becomes the link's TraceBuffer; a block
        /// run in step-by-block mode makes the values of the blocks before it older.
        /// </summary>
        private void OnTraceData(object sender, ResponseEventArgs e)
        {
            if (e.Data is TraceLinker linker)
            {
                if (links.TryGetValue(linker.ID, out Association link))
                {
                    link.TraceBuffer = new TraceItem(linker);
                    MarkDirty(link);
                }
            }
            else if (e.Data is TraceTagResponse tag)
            {
                if (Mode == DebugerMode.StepByTag && !tag.Paused)
                {
                    foreach (Association a in links.Values)
                    {
                        if (a.TraceBuffer is TraceItem item && item.Active)
                        {
                            item.Active = false;
                            MarkDirty(a);
                        }
                    }
                }
                if (tag.Paused || (FollowShape && Mode == DebugerMode.StepByTag))
                {
                    Post(() =>
                    {
                        if (!IsActive)
                            return;
                        if (FollowShape && tagShapes.TryGetValue(tag.TagID, out Shape shape))
                            SelectedShape = shape;
                        if (tag.Paused)
                            OnPaused?.Invoke(this, EventArgs.Empty);
                    });
                }
            }
        }

        /// <summary> A link of the page shown is drawn again on the UI thread, many at once </summary>
        private void MarkDirty(Association link)
        {
            lock (locker)
            {
                if (!pageLinks.ContainsKey(link))
                    return;
                dirty.Add(link);
                if (refreshPosted)
                    return;
                refreshPosted = true;
            }
            Post(Refresh);
        }

        private void Refresh()
        {
            List<Association> list;
            lock (locker)
            {
                list = dirty.ToList();
                dirty.Clear();
                refreshPosted = false;
            }
            if (!IsActive)
                return;
            foreach (Association link in list)
                UpdateLinkShapes(link);
        }

        private void UpdateLinkShapes(Association link)
        {
            if (!(link.TraceBuffer is TraceItem item) || !(item.TraceObject is TraceLinker linker))
                return;
            List<Shape> shapes;
            lock (locker)
            {
                if (!pageLinks.TryGetValue(link, out shapes))
                    return;
            }
            foreach (Shape shape in shapes)
            {
                if (shape.DebugInfo == null)
                    shape.DebugInfo = new DebugInfo();
                shape.DebugInfo.Value = linker.FullStringValue ?? string.Empty;
                shape.DebugInfo.IsActive = item.Active;
                shape.DebugInfo.Custom = linker.Quality != 0 ? badQualityProps : null;
                RaiseDebugShapeChanged(shape);
            }
        }

        /// <summary> Links of the page shown get their values; the selection is marked again </summary>
        private void ShowPage()
        {
            MapPageLinks();
            List<Association> list;
            lock (locker)
                list = pageLinks.Keys.ToList();
            foreach (Association link in list)
                UpdateLinkShapes(link);
            if (selectedShape != null && PageOf(selectedShape) == activePage)
                RaiseSelectedShapeChanged(selectedShape);
        }

        private void ClearPage(Page page)
        {
            foreach (Shape shape in page.Shapes)
                shape.DebugInfo = null;
            lock (locker)
            {
                pageLinks.Clear();
                dirty.Clear();
            }
        }

        private void MapPageLinks()
        {
            lock (locker)
            {
                pageLinks.Clear();
                if (activePage == null)
                    return;
                foreach (Shape shape in activePage.Shapes.OfType<ConnShape>())
                {
                    Association link = LinkOf(shape);
                    if (link == null)
                        continue;
                    if (!pageLinks.TryGetValue(link, out List<Shape> shapes))
                        pageLinks[link] = shapes = new List<Shape>();
                    shapes.Add(shape);
                }
            }
        }

        /// <summary>
        /// The link a connector shows: its own, or for a connector into a jump the one link that
        /// leaves the same output.
        /// </summary>
        private Association LinkOf(Shape shape)
        {
            if (shape.Data is Association link)
                return link;
            if (shape.Data is JmpAssociation jump && jump.ConnectionPoint != null)
            {
                List<Association> list = links.Values.Where(a => Equals(a.Source, jump.ConnectionPoint.Tag) && Equals(a.SrcOut, jump.ConnectionPoint.TemplProperty)).ToList();
                return list.Count == 1 ? list[0] : null;
            }
            return null;
        }

        private Page PageOf(Shape shape)
        {
            Shape root = shape.Root;
            return root.Owner ?? document.Pages.FirstOrDefault(p => p.Shapes.Contains(root));
        }

        /// <summary> Runs the action on the UI thread (inline when there is none) </summary>
        private void Post(Action action)
        {
            if (uiContext != null)
                uiContext.Post(_ => action(), null);
            else
                action();
        }

        #endregion
    }
}
