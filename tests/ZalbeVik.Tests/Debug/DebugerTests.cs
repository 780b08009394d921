using Avalonia.Controls;
using Polyline = Avalonia.Controls.Shapes.Polyline;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Drawio;
using Drawio.Shapes;
using IxmeDex.Core;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using IxmeDex.Translator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Linq;
using System.Threading;
using Xunit;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Debug;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Tests.Debug
{
    /// <summary>
    /// The debugger on the local core: the device stand-in (Device.dll beside the tests) run as a
    /// process of its own. Blocks 1 -> 2 -> 3 joined by links 7 and 8.
    /// </summary>
    public sealed class DebugerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own document,
        /// communicator and error list.
        /// </summary>
        private readonly Document document;
        private readonly Association link7;
        private readonly Association link8;
        private readonly Communicator comm = new Communicator();
        /// <summary>
        /// The fake log can be called from other threads, so the list is only written and read
        /// under a lock on itself.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        private readonly Editor editor;
        /// <summary>
        /// Not readonly: Make sets it so that Dispose can clean up whatever debugger the test
        /// started.
        /// </summary>
        private Debuger debuger;

        public DebugerTests()
        {
            // All three tags share one template type; their IDs and Order values run from 1 to 3.
            TemplTagType type = new TemplTagType { Num = 1, Label = "AND" };
            GenericTag a = new GenericTag { ID = 1, Order = 1, UnitType = type };
            GenericTag b = new GenericTag { ID = 2, Order = 2, UnitType = type };
            GenericTag c = new GenericTag { ID = 3, Order = 3, UnitType = type };
            LogicChain chain = new LogicChain();
            chain.Tags.AddRange(new[] { a, b, c });
            // Only link7 has SrcOut and DstIn templates; link8 has neither.
            link7 = new Association { ID = 7, Source = a, SrcOut = new TemplOutput { Label = "Q" }, Destination = b, DstIn = new TemplInput { Label = "I1" } };
            link8 = new Association { ID = 8, Source = b, Destination = c };
            chain.Associations.AddRange(new[] { link7, link8 });
            DataRepository data = new DataRepository { MainChain = chain, DeviceInfo = new DeviceInfoCfg { DeviceType = "ZV-100", Version = 0x10000 } };
            // A new Guid on each run keeps one test's document identity apart from another's.
            document = new Document(10, data, chain) { FullName = Path.Combine(Path.GetTempPath(), "debuger.dlgx"), UniqueId = Guid.NewGuid(), VersionId = 1 };
            document.Pages.Add(new Page(document, 500, 500, "Page 1"));

            // Only Error calls are recorded, and args[1] is the text because Error takes (sender,
            // text, source). Every other call returns defaults.
            ILogService log = Fake<ILogService>((name, args) => { if (name == nameof(ILogService.Error)) lock (errors) errors.Add((string)args[1]); });
            comm.LogService = log;
            // The dialog fake has no action, so its calls are ignored and return defaults.
            editor = new Editor(document, 8, Fake<IDialogService>(null), log, null);
        }

        public void Dispose()
        {
            // The null checks cover tests that never call Make. The order of calls is the same one
            // the realtime test uses.
            debuger?.Stop();
            debuger?.StopLocalCore();
            debuger?.Close();
            comm.Dispose();
        }

        private Debuger Make(DebugerType type)
        {
            // Every debugger is made on the document's first page.
            debuger = new Debuger(editor, comm, document, document.Pages[0], type);
            return debuger;
        }

        /// <summary>
        /// Polls up to 100 times with 50 ms between tries, about 5 s. It returns the first
        /// TraceItem in TraceBuffer that passes until, if one is given, and otherwise throws a
        /// TimeoutException naming the link ID.
        /// </summary>
        private static TraceItem WaitTrace(Association link, Func<TraceItem, bool> until = null)
        {
            for (int i = 0; i < 100; i++)
            {
                if (link.TraceBuffer is TraceItem item && (until == null || until(item)))
                    return item;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"No trace of link {link.ID}");
        }

        [Fact]
        public void RealtimeTraceReachesTheLinkAndStopEndsTheCore()
        {
            Debuger deb = Make(DebugerType.Local);

            Assert.True(deb.Start(DebugerMode.Realtime));
            Assert.True(deb.IsActive);
            Assert.Equal(DebugerMode.Realtime, deb.Mode);
            Assert.True(comm.IsActiveDebug);
            TraceLinker value = Assert.IsType<TraceLinker>(WaitTrace(link7).TraceObject);
            Assert.Equal(7, value.ID);
            Assert.False(string.IsNullOrEmpty(value.FullStringValue));
            Assert.Equal(0, value.Quality);

            // The port is read before stopping; the connection refused afterwards shows that the
            // core's listener is gone.
            int port = comm.TCPPort;
            deb.Stop();
            deb.StopLocalCore();
            Assert.False(deb.IsActive);
            Assert.False(comm.IsActiveDebug);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            deb.Close();
            // After Close, link7 no longer holds a trace.
            Assert.Null(link7.TraceBuffer);
        }

        [Theory]
        [InlineData(DebugerType.Local, DebugerMode.StepByTime, false)]
        [InlineData(DebugerType.Local, DebugerMode.Realtime, true)]
        [InlineData(DebugerType.Remote, DebugerMode.Realtime, false)]
        public void StartIsRefused(DebugerType type, DebugerMode mode, bool coreMissing)
        {
            // CoreFile is static, so it is saved here and restored in finally to keep the other
            // tests on the real core.
            string coreFile = Debuger.CoreFile;
            if (coreMissing)
                Debuger.CoreFile = Path.Combine(Path.GetTempPath(), "no-such-core.dll");
            try
            {
                // The three cases are a local step-by-time start with a step of 0, a local start
                // with CoreFile pointing at a file that does not exist, and a remote start with no
                // device.
                Debuger deb = Make(type);

                // A step time of 0; no core; no device connected.
                Assert.False(deb.Start(mode, 0));
                Assert.False(deb.IsActive);
                Assert.Equal(DebugerMode.Off, deb.Mode);
                Assert.False(comm.IsActiveDebug);
                // An error is expected only for the missing core or the remote start; the refused
                // step time of 0 is expected to log nothing.
                lock (errors)
                    Assert.Equal(coreMissing || type == DebugerType.Remote, errors.Count > 0);
            }
            finally
            {
                Debuger.CoreFile = coreFile;
            }
        }

        [Fact]
        public void PauseOnBlockHoldsTheTraceUntilResumed()
        {
            Debuger deb = Make(DebugerType.Local);
            // The handler may run on another thread, hence the Interlocked increment and the
            // Volatile reads.
            int paused = 0;
            deb.OnPaused += (s, e) => Interlocked.Increment(ref paused);
            Assert.True(deb.Start(DebugerMode.Realtime));
            WaitTrace(link7);

            // Result blocks until the asynchronous pause reports success.
            Assert.True(deb.Paused(2).Result);
            Assert.Equal(DebugerMode.Pause, deb.Mode);
            // The pause set, then the trace pausing on block 2.
            for (int i = 0; i < 60 && Volatile.Read(ref paused) < 2; i++)
                Thread.Sleep(50);
            // Two events are expected within about 3 s: one for setting the pause and one for the
            // trace stopping on it.
            Assert.Equal(2, Volatile.Read(ref paused));
            object held = link7.TraceBuffer;
            Thread.Sleep(700);
            // The same reference after 700 ms shows that no new trace was published while paused.
            Assert.Same(held, link7.TraceBuffer);

            // Starting Realtime again resumes the run; the wait then needs an item different from
            // the held one.
            Assert.True(deb.Start(DebugerMode.Realtime));
            Assert.Equal(DebugerMode.Realtime, deb.Mode);
            WaitTrace(link7, item => !ReferenceEquals(item, held));
        }

        [Fact]
        public void StepByBlockMakesTheEarlierBlocksLinksOlderAndIsFollowed()
        {
            // The shape's Data is link8.Source, tag b, so following the run should select this
            // shape.
            RectShape block2 = Block(document.Pages[0], 300, 100, link8.Source);
            Debuger deb = Make(DebugerType.Local);
            deb.FollowShape = true;
            // Block 1 runs at once, the next only after a minute: steps come from Step.
            Assert.True(deb.Start(DebugerMode.StepByTag, 60000));
            Assert.True(WaitTrace(link7).Active);
            Assert.Null(link8.TraceBuffer);

            // After one step, link8 gets an active trace and link7's item is marked inactive.
            deb.Step();
            Assert.True(WaitTrace(link8).Active);
            Assert.False(((TraceItem)link7.TraceBuffer).Active);
            // The selection followed block 2 as it ran (the trace then pauses on block 3, which has no shape).
            for (int i = 0; i < 40 && deb.SelectedShape == null; i++)
                Thread.Sleep(50);
            Assert.Same(block2, deb.SelectedShape);
        }

        [AvaloniaFact]
        public void LinkShowsItsValueAndHintWhileDebugging()
        {
            Page page = document.Pages[0];
            RectShape a = Block(page, 100, 100, link7.Source);
            RectShape b = Block(page, 300, 100, link7.Destination);
            // Block adds the left jack first and the right jack last, so this connection runs from
            // a's right jack to b's left jack.
            ConnShape conn = new ConnShape(a.Childs.OfType<JackShape>().Last(), b.Childs.OfType<JackShape>().First()) { Data = link7 };
            page.Add(conn);
            Drawbox box = new Drawbox();
            Window window = new Window { Content = box, Width = 700, Height = 500 };
            window.Show();
            box.Editor = editor;

            // The render properties are set before the debugger and the hint are attached to the
            // box.
            Debuger.SetDebugRenderProperties();
            Debuger deb = Make(DebugerType.Local);
            DebugerHint hint = new DebugerHint(comm, document);
            box.SetDebuger(deb, hint, new HintOptions());
            Border label = null;
            try
            {
                Assert.True(deb.Start(DebugerMode.Realtime));
                // Up to about 5 s of polling. RunJobs lets updates queued on the UI thread apply
                // before DebugInfo is checked.
                for (int i = 0; i < 100 && string.IsNullOrEmpty(conn.DebugInfo?.Value); i++)
                {
                    Thread.Sleep(50);
                    Dispatcher.UIThread.RunJobs();
                }

                // The link is drawn as current, with its value beside its input.
                Assert.True(conn.DebugInfo.IsActive);
                Assert.Same(DebugRender.ActiveStroke, ((Polyline)conn.Visual).Stroke);
                label = Assert.IsType<Border>(conn.DebugInfo.TVDst);
                Assert.Contains(label, box.ImageCanvas.Children);
                Assert.Equal(conn.DebugInfo.Value, ((TextBlock)label.Child).Text);

                // Restored and then updated again, the link shows a value label again.
                box.DebugRender.Restore(conn);
                box.DebugRender.Update(conn);
                label = Assert.IsType<Border>(conn.DebugInfo.TVDst);
                Assert.Contains(label, box.ImageCanvas.Children);

                string text = null;
                // The text is asserted right after Subscribe, so the callback is expected to run
                // during the call.
                hint.Subscribe(conn, t => text = t);
                Assert.Contains(((TraceLinker)((TraceItem)link7.TraceBuffer).TraceObject).FullStringValue, text);
                Assert.Contains(Strings.TextGoodQuality, text);
                hint.Unsubscribe();
            }
            finally
            {
                // Detaching in finally also runs when an assertion fails. The check below then
                // expects the value label to be removed from the canvas.
                box.SetDebuger(null, null, null);
                window.Close();
            }
            Assert.DoesNotContain(label, box.ImageCanvas.Children);
        }

        private static RectShape Block(Page page, double x, double y, GenericTag tag)
        {
            // A 40 by 40 block with jacks of size 10 at its vertical middle: the left jack at x-10
            // and the right jack at x+40. Each jack is added both as a child of the block and to
            // the page.
            RectShape block = new RectShape(x, y, 40, 40) { Data = tag };
            page.Add(block);
            foreach (JackShape jack in new[] { new JackShape(JackSide.Left, x - 10, y + 20, 10), new JackShape(JackSide.Right, x + 40, y + 20, 10) })
            {
                block.AddChild(jack);
                page.Add(jack);
            }
            return block;
        }

        /// <summary> An interface whose calls go to the action and return defaults </summary>
        private static T Fake<T>(Action<string, object[]> call)
        {
            // DispatchProxy.Create needs a proxy class that is public, not sealed and has a
            // parameterless constructor, which FakeProxy has.
            T fake = DispatchProxy.Create<T, FakeProxy>();
            ((FakeProxy)(object)fake).Call = call;
            return fake;
        }

        public class FakeProxy : DispatchProxy
        {
            public Action<string, object[]> Call;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                Call?.Invoke(method.Name, args);
                // Value-type results get their default (a bool method returns false). Void,
                // reference-type and Task results get null.
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }
    }
}
