/*
 * Tests that drive the module's device communicator and device-window view models against a
 * DeviceServer from the assembly under the "device" extern alias, and then the version converter.
 * Each device test takes the shared host from ModuleHost.Get, makes a fresh project with
 * NewModule, starts a server on port 0 and connects to the port it reports. Each try block ends
 * with comm.Stop, server.Stop and FileClose, so the next test starts with no link and no open
 * project. State changes arrive through the UI dispatcher, so checks wait in Becomes instead of
 * asserting at once, and file dialogs answer from host.Files.
 */
extern alias device;

using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using ZalbeVik.Module;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.ViewModels;
using DeviceServer = device::ZalbeVik.Device.DeviceServer;
using ModuleClass = ZalbeVik.Module.Module;

namespace ZalbeVik.Tests.Module
{
    public class DeviceAndConverterTests
    {
        /// <summary>
        /// Polls up to 100 times with 50 ms between tries, so a condition gets about five seconds
        /// before false is returned and the Assert.True around the call fails.
        /// </summary>
        private static async Task<bool> Becomes(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                // Runs the work queued on the headless UI thread first, so state that dispatcher
                // callbacks set is visible to the condition.
                Dispatcher.UIThread.RunJobs();
                if (condition())
                    return true;
                await Task.Delay(50);
            }
            return false;
        }

        /// <summary>
        /// The module's communicator against the device stand-in: connect, device information,
        /// load the project, apply it (the module keeps a backup of the applied version).
        /// </summary>
        [AvaloniaFact]
        public async Task Communicator_ConnectInfoLoadApply()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("device");
            var server = new DeviceServer("ZV-100", "1.1");
            // Port 0 lets the system pick a free port, and server.Port reads it back for the
            // connection.
            server.Start(0);
            var comm = module.CommDevice;
            var events = new System.Collections.Generic.List<EventCommExsys>();
            // Events are collected so that the load result can be checked after UploadProject
            // without waiting.
            comm.OnCommunicatorEvent += (s, e) => events.Add(e.Action);
            try
            {
                Assert.True(comm.Start(TypeCommExsys.Device, "127.0.0.1", server.Port.ToString()));
                Assert.True(await Becomes(() => comm.CommState == StateCommExsys.Connected && comm.DeviceType == "ZV-100"));

                // The load is checked straight after the call, with no wait, so the Success_Load
                // event and the WaitApply state are expected once UploadProject returns.
                comm.UploadProject(module.Document);
                Assert.Contains(EventCommExsys.Success_Load, events);
                Assert.Equal(StateDeviceExsys.WaitApply, comm.DeviceState);

                comm.ApplyDeviceProject();
                // The backup lies in the host folder and is named after the project and its
                // version: with VersionId 3 it is "device.v3" followed by the backup extension.
                string backup = Path.Combine(host.Folder, $"device.v{module.Document.VersionId}" + IxmeDex.Files.TypeStoragePresentation.DIADEM_BAK_EXTENSION);
                Assert.True(await Becomes(() => comm.DeviceState == StateDeviceExsys.Job && File.Exists(backup)));
                // The id the device reports is compared with the document's Guid text without
                // regard to letter case.
                Assert.Equal(module.Document.UniqueId.ToString(), comm.ProjectUniqueID, ignoreCase: true);
            }
            finally
            {
                comm.Stop();
                server.Stop();
                module.FileClose();
            }
        }

        /// <summary>
        /// A step by time chosen while the link to the device is down is set on the device, with
        /// its step, once the link is back.
        /// </summary>
        [AvaloniaFact]
        public async Task Communicator_TraceChosenWhileTheLinkIsDown_IsSetOnReconnect()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("retrace");
            var server = new DeviceServer("ZV-100", "1.1");
            server.Start(0);
            var comm = module.CommDevice;
            var log = (LogViewModel)module.LogService;
            try
            {
                Assert.True(comm.Start(TypeCommExsys.Device, "127.0.0.1", server.Port.ToString()));
                Assert.True(await Becomes(() => comm.CommState == StateCommExsys.Connected && comm.DeviceType == "ZV-100"));
                // Stopping the server drops the link while the communicator stays started, so it
                // reports Disconnected rather than Unactive.
                server.Stop();
                Assert.True(await Becomes(() => comm.CommState == StateCommExsys.Disconnected));
                comm.SetTraceMode(IxmeDex.Translator.TraceModeType.TimeMode, 500);
                // The new server takes the old port, so the communicator's stored address reaches
                // it again with no second Start.
                int port = server.Port;
                server = new DeviceServer("ZV-100", "1.1");
                server.Start(port);
                // Only the log shows that the time step was set on reconnect.
                Assert.True(await Becomes(() => log.LogItems.Any(i => i.Text.Contains(ZalbeVik.Module.Culture.Strings.TraceByTimeOn))));
            }
            finally
            {
                comm.Stop();
                server.Stop();
                module.FileClose();
            }
        }

        /// <summary>
        /// The device window's pages as the user runs them: a wrong port is reported; the Loader
        /// refuses a project without a SYSTEM block and loads it once it has one; Apply keeps the
        /// last two backups; a second load is rolled back by Undo; the key is saved and the
        /// licence refused; Deactivate closes the link.
        /// </summary>
        [AvaloniaFact]
        public async Task DeviceWindow_ConnectLoadApplyUndoKeyAndLicence()
        {
            var host = ModuleHost.Get();
            // The project goes into a subfolder whose name has a space, so the backup paths below
            // are built beside a path containing one.
            Directory.CreateDirectory(Path.Combine(host.Folder, "my projects"));
            var module = host.NewModule("my projects/loader");
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            // The first project has only the Task block (type number 111) and is saved, so the
            // Loader has no SYSTEM block to accept yet.
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            module.FileSave();
            var server = new DeviceServer("ZV-100", "1.1");
            server.Start(0);
            var comm = module.CommDevice;
            var inform = new DeviceInformViewModel(comm);
            var loader = new DeviceLoaderViewModel(comm, module.Document, editor);
            var licence = new DeviceLicenseViewModel(comm, module.Document, host);
            var device = new DeviceViewModel(comm, inform, loader, licence);
            // Each view model subscribes to the communicator here, before any of its commands
            // runs.
            inform.EventRegistry();
            loader.EventRegistry();
            licence.EventRegistry();
            device.EventRegistry();
            bool offThread = false;
            // Records whether any PropertyChanged of the device model is raised off the UI thread;
            // the flag is checked at the end.
            device.PropertyChanged += (s, e) => offThread |= !Dispatcher.UIThread.CheckAccess();
            try
            {
                // The listener only reserves a free port and is disposed at the end of the using
                // block, so nothing listens on that port and Activate must fail.
                using (var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
                {
                    closed.Start();
                    device.TCPPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port.ToString();
                }
                device.IPAddress = "127.0.0.1";
                await device.ActivateCommand.Execute();
                // A message in the list together with a state other than Connected shows that the
                // wrong port was reported.
                Assert.True(await Becomes(() => device.MessageList.Count > 0 && comm.CommState != StateCommExsys.Connected));
                await device.DeactivateCommand.Execute();
                Assert.Equal(StateCommExsys.Unactive, comm.CommState);

                device.TCPPort = server.Port.ToString();
                await device.ActivateCommand.Execute();
                Assert.True(await Becomes(() => comm.CommState == StateCommExsys.Connected && comm.DeviceState != StateDeviceExsys.Unknown));
                Assert.Equal("127.0.0.1", device.IPAddressList[0]);
                Assert.Equal("ZV-100", inform.DeviceType);

                // Setting Visible makes the Loader check the project again, which is why it is set
                // a second time after the SYSTEM block is saved.
                loader.Visible = true;
                Assert.False(loader.LoadCommandEnabled);
                Assert.Equal(ZalbeVik.Module.Culture.Strings.LoaderErrorInvalidSystemTag, loader.ReasonText);
                editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);
                editor.CreateUnit(types.First(t => t.Label == "SYSTEM"));
                module.FileSave();
                loader.Visible = true;
                Assert.True(loader.LoadCommandEnabled, loader.ReasonText);
                await loader.LoadCommand.Execute();
                Assert.True(inform.ApplyCommandEnabled);

                // Builds the backup name beside the project file; for version 5 it is "loader.v5"
                // plus the backup extension in the "my projects" folder.
                string Backup(uint version) => Path.Combine(Path.GetDirectoryName(module.Document.FullName), $"loader.v{version}" + IxmeDex.Files.TypeStoragePresentation.DIADEM_BAK_EXTENSION);
                uint version = module.Document.VersionId;
                // Two older empty backups are planted. With version 7, v6 and v5 exist before
                // Apply; afterwards v7 and v6 are expected and v5 gone, so only the last two
                // remain.
                File.WriteAllText(Backup(version - 1), "");
                File.WriteAllText(Backup(version - 2), "");
                await inform.ApplyCommand.Execute();
                Assert.True(await Becomes(() => comm.DeviceState == StateDeviceExsys.Job && File.Exists(Backup(version))));
                Assert.True(File.Exists(Backup(version - 1)));
                Assert.False(File.Exists(Backup(version - 2)));

                // The save raises the document's version by one, so the second load reports
                // version + 1 and Undo must bring the device back to version.
                module.FileSave();
                await loader.LoadCommand.Execute();
                Assert.Equal((version + 1).ToString(), comm.ProjectVersion);
                await inform.UndoCommand.Execute();
                Assert.True(await Becomes(() => comm.ProjectVersion == version.ToString() && comm.DeviceState == StateDeviceExsys.Job));

                string key = Path.Combine(host.Folder, "device.key");
                // The queued path answers the save dialog of DownloadKey; the same file is queued
                // again as the licence to upload, which the device refuses, leaving
                // RequiredLicCount unchanged.
                host.Files.Enqueue(key);
                await licence.DownloadKeyCommand.Execute();
                Assert.True(new FileInfo(key).Length > 0);
                string required = licence.RequiredLicCount;
                host.Files.Enqueue(key);
                await licence.UploadLicCommand.Execute();
                Assert.True(await Becomes(() => device.MessageList.Any(m => m.Contains("refused"))));
                Assert.Equal(required, licence.RequiredLicCount);

                await device.DeactivateCommand.Execute();
                Assert.Equal(StateCommExsys.Unactive, comm.CommState);
                Assert.True(device.ActivateCommandEnabled);
                // No property change of the device model may have been raised off the UI thread
                // during the whole run.
                Assert.False(offThread);
            }
            finally
            {
                comm.Stop();
                server.Stop();
                module.FileClose();
            }
        }

        /// <summary>
        /// With this project running on the device, a link's quality mask and a parameter are
        /// copied to the device by their Synchro dialogs, and a link value forced and released.
        /// </summary>
        [AvaloniaFact]
        public async Task SynchroAndForce_WriteToTheDeviceRunningThisProject()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("synchro");
            var editor = module.Editor;
            var types = editor.GetTagTypes();
            // CreateTaskAnd leaves the GT block selected, so the Units panel gives its first
            // output as the link's source.
            ModuleHost.CreateTaskAnd(editor, "GT");
            var source = editor.AddOutput(editor.GetOutput(host.PanelModel<UnitViewModel>().SelectedUnit.Tag).First());
            // A second GT block becomes the selection, so the input and the parameter "B" below
            // belong to it.
            editor.DrawRectangle(400, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "GT"));
            var units = host.PanelModel<UnitViewModel>();
            var target = editor.AddInput(editor.GetInputs(units.SelectedUnit.Tag).First());
            var param = (ParameterViewModel)units.Parameters.First(p => p.Label == "B");
            var conn = editor.DrawConnector(source, target, null);
            Assert.NotNull(conn);

            var server = new DeviceServer("ZV-100", "1.1");
            server.Start(0);
            var comm = module.CommDevice;
            try
            {
                Assert.True(comm.Start(TypeCommExsys.Device, "127.0.0.1", server.Port.ToString()));
                Assert.True(await Becomes(() => comm.CommState == StateCommExsys.Connected));
                comm.UploadProject(module.Document);
                comm.ApplyDeviceProject();
                // Synchro and force act only on the project that is running, so the test waits
                // until the device's project id matches this document.
                Assert.True(await Becomes(() => comm.DeviceState == StateDeviceExsys.Job && comm.ProjectUniqueID == module.Document.UniqueId.ToString()));

                // Selecting the connector makes the panel's link model follow it, which the link
                // dialogs below read.
                editor.SelectShape(conn);
                var links = units.AssViewModel;
                Assert.Same(conn.Data, links.SelectedConn);
                Assert.True(links.IsControlButtonEnabled);
                // The local quality mask becomes 0x5; the device shows another value until the
                // synchro command copies it across.
                editor.ChangeQualityMask(links.SelectedConn, 0x5);
                var synchro = new AssociationSynchroViewModel(editor, comm, links);
                Assert.NotEqual("0x0005", synchro.QualityDeviceValue);
                await synchro.QualityToDeviceSynchroCommand.Execute();
                Assert.Equal("0x0005", synchro.QualityDeviceValue);

                var force = new AssociationForceViewModel(editor, comm, links);
                Assert.True(force.IsSetButtonEnabled);
                Assert.False(force.IsResetButtonEnabled);
                // Forcing enables Reset and keeps a value; releasing disables Reset and clears the
                // entry to an empty string.
                force.ForcedValue = "1";
                await force.SetForcedCommand.Execute();
                Assert.True(force.IsResetButtonEnabled);
                Assert.False(string.IsNullOrEmpty(force.ForcedValue));
                await force.ResetForcedCommand.Execute();
                Assert.False(force.IsResetButtonEnabled);
                Assert.Equal(string.Empty, force.ForcedValue);

                // The parameter's new local value differs from the device until
                // ToDeviceSynchroCommand writes it.
                param.Value = "42";
                var paramSynchro = new ParamSynchroViewModel(editor, comm, param);
                Assert.NotEqual("42", Convert.ToString(paramSynchro.DeviceValue));
                await paramSynchro.ToDeviceSynchroCommand.Execute();
                Assert.Equal("42", Convert.ToString(paramSynchro.DeviceValue));

                // While tracing, a block newer than the loaded project has no value on the device:
                // Write sends the empty entry as 0, which the device refuses.
                comm.SetTraceMode(IxmeDex.Translator.TraceModeType.RealtimeMode);
                // This block is added after the project was loaded, so the device has no value for
                // its parameter.
                editor.DrawRectangle(600, 20, 80, 40, true, 0, 0);
                editor.CreateUnit(types.First(t => t.Label == "GT"));
                var unread = new ParamSynchroViewModel(editor, comm, (ParameterViewModel)units.Parameters.First(p => p.Label == "B"));
                Assert.Null(unread.DeviceValue);
                await unread.SetParameterCommand.Execute();
                Assert.Null(unread.DeviceValue);
            }
            finally
            {
                comm.Stop();
                server.Stop();
                module.FileClose();
            }
        }

        /// <summary>
        /// The version converter makes a copy of the project for another firmware version, saved
        /// where the save dialog says, with its message log beside it.
        /// </summary>
        [AvaloniaFact]
        public async Task VersionConverter_SavesTheProjectForTheChosenFirmware()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("convert");
            var types = module.Editor.GetTagTypes();
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            module.Editor.CreateUnit(types.First(t => t.Num == 111));

            var vm = new VersionConverterViewModel(new ManifestAction(ModuleHost.ManifestFile), module.Editor,
                () => null, host, module.LogService);
            // The first device and the first version in the lists choose the firmware to convert
            // to.
            vm.SelectedDeviceItem = vm.DeviceList.First();
            vm.SelectedVersionItem = vm.VersionList.First();
            string target = Path.Combine(host.Folder, "converted.dlgx");
            // The queued path answers the save dialog that ConvertCommand opens.
            host.Files.Enqueue(target);
            await vm.ConvertCommand.Execute();

            // The converter's messages become the failure text if the file is missing.
            Assert.True(File.Exists(target), string.Join("\n", vm.MessageList));
            Assert.True(File.Exists(Path.ChangeExtension(target, "log")));
            var converted = ModuleClass.FileOpen(target);
            // Reopening the copy checks that its device version matches the chosen version item.
            Assert.Equal(ManifestAction.ParseVersion(vm.SelectedVersionItem), converted.Document.Data.DeviceInfo.Version);
            // The copy holds a single tag, the Task block drawn above.
            Assert.Single(converted.Document.Chain.Tags);
            converted.FileClose();
            module.FileClose();
        }
    }
}
