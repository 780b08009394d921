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
        private static async Task<bool> Becomes(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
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
            server.Start(0);
            var comm = module.CommDevice;
            var events = new System.Collections.Generic.List<EventCommExsys>();
            comm.OnCommunicatorEvent += (s, e) => events.Add(e.Action);
            try
            {
                Assert.True(comm.Start(TypeCommExsys.Device, "127.0.0.1", server.Port.ToString()));
                Assert.True(await Becomes(() => comm.CommState == StateCommExsys.Connected && comm.DeviceType == "ZV-100"));

                comm.UploadProject(module.Document);
                Assert.Contains(EventCommExsys.Success_Load, events);
                Assert.Equal(StateDeviceExsys.WaitApply, comm.DeviceState);

                comm.ApplyDeviceProject();
                string backup = Path.Combine(host.Folder, $"device.v{module.Document.VersionId}" + IxmeDex.Files.TypeStoragePresentation.DIADEM_BAK_EXTENSION);
                Assert.True(await Becomes(() => comm.DeviceState == StateDeviceExsys.Job && File.Exists(backup)));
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
            editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Num == 111));
            editor.DrawRectangle(200, 20, 80, 40, true, 0, 0);
            editor.CreateUnit(types.First(t => t.Label == "GT"));
            var source = editor.AddOutput(editor.GetOutput(host.PanelModel<UnitViewModel>().SelectedUnit.Tag).First());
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
                Assert.True(await Becomes(() => comm.DeviceState == StateDeviceExsys.Job && comm.ProjectUniqueID == module.Document.UniqueId.ToString()));

                editor.SelectShape(conn);
                var links = units.AssViewModel;
                Assert.Same(conn.Data, links.SelectedConn);
                Assert.True(links.IsControlButtonEnabled);
                editor.ChangeQualityMask(links.SelectedConn, 0x5);
                var synchro = new AssociationSynchroViewModel(editor, comm, links);
                Assert.NotEqual("0x0005", synchro.QualityDeviceValue);
                await synchro.QualityToDeviceSynchroCommand.Execute();
                Assert.Equal("0x0005", synchro.QualityDeviceValue);

                var force = new AssociationForceViewModel(editor, comm, links);
                Assert.True(force.IsSetButtonEnabled);
                Assert.False(force.IsResetButtonEnabled);
                force.ForcedValue = "1";
                await force.SetForcedCommand.Execute();
                Assert.True(force.IsResetButtonEnabled);
                Assert.False(string.IsNullOrEmpty(force.ForcedValue));
                await force.ResetForcedCommand.Execute();
                Assert.False(force.IsResetButtonEnabled);
                Assert.Equal(string.Empty, force.ForcedValue);

                param.Value = "42";
                var paramSynchro = new ParamSynchroViewModel(editor, comm, param);
                Assert.NotEqual("42", Convert.ToString(paramSynchro.DeviceValue));
                await paramSynchro.ToDeviceSynchroCommand.Execute();
                Assert.Equal("42", Convert.ToString(paramSynchro.DeviceValue));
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
            vm.SelectedDeviceItem = vm.DeviceList.First();
            vm.SelectedVersionItem = vm.VersionList.First();
            string target = Path.Combine(host.Folder, "converted.dlgx");
            host.Files.Enqueue(target);
            await vm.ConvertCommand.Execute();

            Assert.True(File.Exists(target), string.Join("\n", vm.MessageList));
            Assert.True(File.Exists(Path.ChangeExtension(target, "log")));
            var converted = ModuleClass.FileOpen(target);
            Assert.Equal(ManifestAction.ParseVersion(vm.SelectedVersionItem), converted.Document.Data.DeviceInfo.Version);
            Assert.Single(converted.Document.Chain.Tags);
            converted.FileClose();
            module.FileClose();
        }
    }
}
