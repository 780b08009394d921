/*
 * Runs ExSysApplication end to end against an in-process DeviceServer, taken from the device
 * assembly through an extern alias. xUnit builds a fresh instance for each test, which starts the
 * server on an OS-chosen port and creates a client with OnNotify as its callback. OnNotify sorts
 * connection and trace notifications into blocking queues, and tests take from those queues with
 * timeouts. Helpers connect, upload a two-block project built in memory and read the heartbeat.
 * Dispose tears down both the client and the server.
 */
extern alias device;

using IxmeDex.DbAccess;
using IxmeDex.Translator;
using IxmeDex.Translator.ExSysStruct;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using DeviceServer = device::ZalbeVik.Device.DeviceServer;

namespace ZalbeVik.Tests.Translator
{
    /// <summary> ExSysApplication against the device stand-in, started on a free loopback port </summary>
    public sealed class ExSysApplicationTests : IDisposable
    {
        /// <summary>
        /// Id of the only association in Project(); the prep, forcing and trace checks address the
        /// link by it.
        /// </summary>
        private const ushort LINK_ID = 7;

        private readonly DeviceServer server = new DeviceServer("ZV-100", "1.0");
        /// <summary>
        /// Open/closed flags from connection notifications, in arrival order; each expected event
        /// must be taken before the next one is checked.
        /// </summary>
        private readonly BlockingCollection<bool> links = new BlockingCollection<bool>();
        /// <summary>
        /// Filled by OnNotify only from ResponseEventArgs whose data is a TraceLinker.
        /// </summary>
        private readonly BlockingCollection<TraceLinker> traces = new BlockingCollection<TraceLinker>();
        private readonly ExSysApplication app;

        public ExSysApplicationTests()
        {
            // Port 0 lets the OS choose a free port; Connect reads the chosen one back from
            // server.Port.
            server.Start(0);
            app = new ExSysApplication(2000, OnNotify);
        }

        public void Dispose()
        {
            app.Dispose();
            server.Stop();
        }

        private void OnNotify(object sender, EventArgs e)
        {
            // Called for every notification; other event kinds, and responses carrying other data,
            // are dropped.
            if (e is ConnectionEventArgs c)
                links.Add(c.IsOpen);
            else if (e is ResponseEventArgs r && r.Data is TraceLinker t)
                traces.Add(t);
        }

        private void Connect()
        {
            app.ConnectByAddess("127.0.0.1", (ushort)server.Port);
            // Waits up to 5 s for the first connection notification and requires it to report
            // open; a missing or closed one fails the test.
            Assert.True(links.TryTake(out bool open, 5000) && open);
        }

        private static DataRepository Project()
        {
            // Tags are listed b before a, out of Order sequence; tag 1 gets parameter Num 3 with
            // value 5, and the link a→b has prep flag 1 and mask 0x0F, which the value checks read
            // back.
            TemplTagType type = new TemplTagType { Num = 1, Label = "AND" };
            GenericTag a = new GenericTag { ID = 1, Order = 1, UnitType = type };
            GenericTag b = new GenericTag { ID = 2, Order = 2, UnitType = type };
            LogicChain chain = new LogicChain();
            chain.Tags.AddRange(new[] { b, a });
            chain.Parameters.Add(new Parameter { Tag = a, TemplProperty = new TemplParam { Num = 3 }, Value = new DataValue("5", ValueTypes.RW) });
            chain.Associations.Add(new Association { ID = LINK_ID, Source = a, Destination = b, PrepFlags = 1, QualityMask = 0x0F });
            return new DataRepository { MainChain = chain };
        }

        private void Upload(Guid id, uint version)
        {
            Stream s = ProjectConfiguration.BinSerialize(id, version, "demo.dlgx", Project());
            // Rewinds the stream after BinSerialize so the upload reads the project from its
            // beginning.
            s.Position = 0;
            Assert.IsType<CompleteOperation>(app.UploadFileSync((ushort)FILE_TYPE.PRJ_1, s));
        }

        private HeartbeatInfo Heartbeat()
        {
            return Assert.IsType<HeartbeatInfo>(app.GetDeviceStateSync());
        }

        private static int FreePort()
        {
            // Binds to port 0 for an OS-assigned port, then stops, so nothing listens there and a
            // connect to it is expected to fail.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void Connect_ReadsDeviceInfoAndState()
        {
            Connect();

            DeviceInfo info = Assert.IsType<DeviceInfo>(app.GetDeviceInfoSync());
            Assert.Equal("ZV-100", info.DeviceType);
            Assert.Equal("1.0", info.FirmwareVersionStr);
            // Before any upload the project id is expected to be Guid.Empty.
            Assert.Equal(Guid.Empty, Assert.IsType<ProjectInfo>(app.GetProjectInfoSync()).UniqueId);
            HeartbeatInfo hb = Heartbeat();
            Assert.Equal(1, hb.DeviceState);
            // Heartbeat's Second is compared with seconds since the Unix epoch taken from local
            // DateTime.Now, allowing 5 s either way.
            Assert.InRange((DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds - hb.Second, -5, 5);
        }

        [Theory]
        [InlineData(CTRL_CMD_TP.CTRL_COMMIT, 2u)]
        [InlineData(CTRL_CMD_TP.CTRL_ROLLBACK, 1u)]
        public async Task Upload_WaitsApply_ThenCommitOrRollback(CTRL_CMD_TP cmd, uint expectedVersion)
        {
            // The first upload is always committed so version 1 is applied; the second upload then
            // waits, and cmd decides: commit leaves version 2, rollback returns to 1, with the id
            // and name from the upload in both cases.
            Guid id = Guid.NewGuid();
            Connect();
            Upload(id, 1);
            Assert.IsType<CompleteOperation>(await app.ConfigCtrlCmdAsync((byte)CTRL_CMD_TP.CTRL_COMMIT));
            Assert.Equal(2, Heartbeat().DeviceState);

            Upload(id, 2);
            HeartbeatInfo waiting = Heartbeat();
            Assert.Equal(4, waiting.DeviceState);
            Assert.InRange(waiting.CanceledTime, 1u, 60u);
            // Project info already reports version 2 while the upload waits, so VersionId alone
            // does not tell a waiting project from an applied one.
            Assert.Equal(2u, Assert.IsType<ProjectInfo>(app.GetProjectInfoSync()).VersionId);

            Assert.IsType<CompleteOperation>(await app.ConfigCtrlCmdAsync((byte)cmd));
            Assert.Equal(2, Heartbeat().DeviceState);
            ProjectInfo project = Assert.IsType<ProjectInfo>(app.GetProjectInfoSync());
            Assert.Equal(expectedVersion, project.VersionId);
            Assert.Equal(id, project.UniqueId);
            Assert.Equal("demo.dlgx", project.ProjectName);
            // Nothing waits to be applied any more.
            Assert.IsType<ErrorResponse>(await app.ConfigCtrlCmdAsync((byte)cmd));
        }

        [Fact]
        public async Task ProjectValues_AreReadAndWritten()
        {
            Connect();
            Upload(Guid.NewGuid(), 1);

            // The parameter is addressed by tag id 1 and Num 3 as in Project(); tag 2 has no
            // parameter, so reading it gives an ErrorResponse.
            Assert.Equal("5", Assert.IsType<TagParameterInfo>(app.GetParameterSync(1, 3)).ParamValue.Value);
            Assert.IsType<CompleteOperation>(app.SetParameterSync(1, 3, new DataValue("9", ValueTypes.RW)));
            ProcessValue param = Assert.IsType<TagParameterInfo>(app.GetParameterSync(1, 3)).ParamValue;
            Assert.Equal("9", param.Value);
            Assert.Equal(ValueTypes.RW, param.DataType);
            Assert.IsType<ErrorResponse>(app.GetParameterSync(2, 3));

            // Prep flags and mask start as 1 and 0x0F from the upload; the new pair 0 and 0x03 is
            // read back exactly.
            LinkPrepInfo prep = Assert.IsType<LinkPrepInfo>(app.GetPrepConnectionSync(LINK_ID));
            Assert.Equal((1, 0x0F), (prep.PrepFlags, prep.QualityMask));
            Assert.IsType<CompleteOperation>(app.SetPrepConnectionSync(LINK_ID, 0, 0x03));
            prep = Assert.IsType<LinkPrepInfo>(app.GetPrepConnectionSync(LINK_ID));
            Assert.Equal((0, 0x03), (prep.PrepFlags, prep.QualityMask));

            // Forcing sets SetFlag and the forced value, and resetting clears SetFlag; sync and
            // async calls are mixed on the same link.
            Assert.IsType<CompleteOperation>(app.SetForcedConSync(LINK_ID, new ProcessValue("42", ValueTypes.RO)));
            LinkForcedInfo forced = Assert.IsType<LinkForcedInfo>(await app.GetForcedConAsync(LINK_ID));
            Assert.True(forced.SetFlag);
            Assert.Equal("42", forced.ParamValue.Value);
            Assert.IsType<CompleteOperation>(await app.ResetForcedConAsync(LINK_ID));
            Assert.False(Assert.IsType<LinkForcedInfo>(app.GetForcedConSync(LINK_ID)).SetFlag);
        }

        [Fact]
        public async Task RealtimeTrace_PushesLinkValues()
        {
            Connect();
            Upload(Guid.NewGuid(), 1);
            Assert.IsType<CompleteOperation>(await app.ConfigCtrlCmdAsync((byte)CTRL_CMD_TP.CTRL_COMMIT));

            // Trace runs here on a committed project; the first pushed TraceLinker must arrive
            // within 3 s with LINK_ID and quality 0.
            Assert.IsType<CompleteOperation>(app.TraceRealtimeOnSync());
            Assert.Equal(TraceModeType.RealtimeMode, Assert.IsType<TraceModeInfo>(app.TraceModeInfoSync()).TraceMode);
            Assert.True(traces.TryTake(out TraceLinker first, 3000));
            Assert.Equal(LINK_ID, first.ID);
            Assert.Equal(0, first.Quality);
            Assert.IsType<CompleteOperation>(app.TraceOffSync());
        }

        [Fact]
        public void Licence_IsRefused()
        {
            Connect();

            // A three-byte licence file is refused with text containing "Licence refused"; licence
            // info then shows Actual below Required and a 20-byte DeviceUniq, and the device key
            // file still downloads.
            ResponseObject reply = app.UploadFileSync((ushort)FILE_TYPE.LIC_6, new MemoryStream(new byte[] { 1, 2, 3 }));
            Assert.IsType<ErrorResponse>(reply);
            Assert.Contains("Licence refused", reply.ToString());
            LicenseInfo licence = Assert.IsType<LicenseInfo>(app.GetLicenseInfoSync());
            Assert.True(licence.Actual < licence.Required);
            Assert.Equal(20, licence.DeviceUniq.Length);
            Assert.True(Assert.IsType<FileResponse>(app.DownloadFileSync((ushort)FILE_TYPE.DEV_KEY_5)).Data.Length > 0);
        }

        [Fact]
        public void WrongPort_IsReported_AndRequestsExplainWhy()
        {
            // A failed connect throws IOException rather than returning a response; later requests
            // return a non-ack response whose text says not connected.
            IOException e = Assert.Throws<IOException>(() => app.ConnectByAddess("127.0.0.1", (ushort)FreePort()));
            Assert.Contains("Cannot connect", e.Message);

            ResponseObject reply = app.GetDeviceInfoSync();
            Assert.False(reply is AckResponse);
            Assert.Contains("not connected", reply.ToString());
        }

        [Fact]
        public async Task SilentDevice_TimesOut()
        {
            // A bare listener plays a device that greets but never answers: the client gets 200
            // instead of 2000, the peer writes one Hello push frame, after which an open
            // notification is expected, and the state request then yields a response containing
            // "no reply".
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using ExSysApplication quick = new ExSysApplication(200, OnNotify);
            quick.ConnectByAddess("127.0.0.1", (ushort)((IPEndPoint)silent.LocalEndpoint).Port);
            using TcpClient peer = silent.AcceptTcpClient();
            byte[] hello = new ExSysFrame(ExSysFrameKind.Push, 0, ExSysCode.Hello, new ExSysWriter().Str("hi").ToArray()).ToBytes();
            peer.GetStream().Write(hello, 0, hello.Length);
            Assert.True(links.TryTake(out bool open, 5000) && open);

            ResponseObject reply = await quick.GetDeviceStateAsync();
            Assert.False(reply is AckResponse);
            Assert.Contains("no reply", reply.ToString());
            silent.Stop();
        }

        [Fact]
        public async Task Restart_DropsTheLink_WhichComesBack()
        {
            Connect();

            // After the restart completes, the link is reported closed and then reopened, within 5
            // s each; requests work again without calling Connect, so the client reconnects by
            // itself.
            Assert.IsType<CompleteOperation>(await app.DeviceRestartAsync());
            Assert.True(links.TryTake(out bool closed, 5000));
            Assert.False(closed);
            Assert.True(links.TryTake(out bool reopened, 5000));
            Assert.True(reopened);
            Assert.IsType<DeviceInfo>(app.GetDeviceInfoSync());
        }
    }
}
