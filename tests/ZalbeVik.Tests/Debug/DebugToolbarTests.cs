using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;
using ZalbeVik.Module.Debug;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.ViewModels;
using ZalbeVik.Module.Views;
using ZalbeVik.Tests.Module;

namespace ZalbeVik.Tests.Debug
{
    public class DebugToolbarTests
    {
        /// <summary>
        /// With the simulator chosen, the document toolbar starts real-time debugging on a local core
        /// and its Stop ends the core and hands the communicator back. Add page, the six tool
        /// buttons and the stacking order, even of a shape selected meanwhile, wait for the Stop.
        /// </summary>
        [AvaloniaFact]
        public async Task SimulatorDebuggingRunsFromTheToolbarAndStopEndsTheCore()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("debug");
            module.TypeCommunication = new TypeCommunicationSimulator();
            var doc = ((DocView)module.Content).ViewModel;
            Assert.True(doc.StartRealtimeDebugEnable);
            var drawTools = ((DocView)module.Content).GetLogicalDescendants().OfType<RadioButton>().ToList();
            Assert.Equal(6, drawTools.Count);
            module.Editor.DrawRectangle(20, 20, 80, 40, true, 0, 0);
            module.Editor.DrawRectangle(40, 30, 80, 40, true, 0, 0);
            var front = module.Editor.Selected.Single();
            Assert.True(await ModuleHost.CanExecuteBecomes(doc.MoveBackCommand.CanExecute, true));

            doc.StartRealtimeDebugCommand.Execute().Subscribe();
            Assert.True(doc.IsDebuging);
            Assert.Equal(DebugerMode.Realtime, doc.Debuger.Mode);
            Assert.True(doc.StopDebugVisible);
            Assert.True(module.CommDevice.IsActiveDebug);
            Assert.False(module.TypeCommunicationEnabled);
            Assert.True(await ModuleHost.CanExecuteBecomes(doc.AddPageCommand.CanExecute, false));
            Assert.DoesNotContain(drawTools, b => b.IsEnabled);
            module.Editor.SelectShape(front);
            Assert.False(await ModuleHost.CanExecuteBecomes(doc.MoveBackCommand.CanExecute, true));
            int port = module.CommDevice.TCPPort;

            doc.StopDebugCommand.Execute().Subscribe();
            Dispatcher.UIThread.RunJobs();
            Assert.False(doc.IsDebuging);
            Assert.False(module.CommDevice.IsActiveDebug);
            Assert.Equal(StateCommExsys.Unactive, module.CommDevice.CommState);
            Assert.True(module.TypeCommunicationEnabled);
            Assert.True(await ModuleHost.CanExecuteBecomes(doc.AddPageCommand.CanExecute, true));
            Assert.All(drawTools, b => Assert.True(b.IsEnabled));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            // The simulator leaves no applied-version backup, and the device window offers the
            // device's port again, not the core's.
            Assert.Empty(Directory.GetFiles(host.Folder, "debug.v*"));
            Assert.NotEqual(port.ToString(), new DeviceViewModel(module.CommDevice, new DeviceInformViewModel(module.CommDevice)).TCPPort);
            module.FileClose();
        }

        /// <summary>
        /// With a template tab open, a start on the device refused (no device connected) leaves
        /// the project and its template tab out of debugging.
        /// </summary>
        [AvaloniaFact]
        public async Task DeviceStartRefused_WithATemplateTabOpen()
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("debugrefused");
            await host.PanelModel<MacroTypeViewModel>().CreateMacroTemplateCommand.Execute();
            var template = Assert.Single(module.ChildModules);
            module.TypeCommunication = new TypeCommunicationDevice();

            module.StartRealtimeDebuging();
            Assert.False(((DocView)module.Content).ViewModel.IsDebuging);
            Assert.False(((DocView)template.Content).ViewModel.IsDebuging);
            module.FileClose();
        }

        /// <summary> The step time: a number from 1 to 65535 ms enables the start, 0 or text does not </summary>
        [AvaloniaTheory]
        [InlineData("0", false)]
        [InlineData("abc", false)]
        [InlineData("250", true)]
        public void StepByTimeStartsOnlyWithAStepAbove0(string stepTime, bool starts)
        {
            var host = ModuleHost.Get();
            var module = host.NewModule("steptime");
            module.TypeCommunication = new TypeCommunicationSimulator();
            var doc = ((DocView)module.Content).ViewModel;

            doc.DebugTime = stepTime;
            Assert.Equal(starts, doc.DebugTimeBtnEnable);
            if (starts)
            {
                doc.StartStepTimeDebugCommand.Execute().Subscribe();
                Assert.Equal(DebugerMode.StepByTime, doc.Debuger.Mode);
                Assert.True(doc.DebugStepVisible);
                doc.StopDebugCommand.Execute().Subscribe();
                Dispatcher.UIThread.RunJobs();
                Assert.False(doc.IsDebuging);
            }
            module.FileClose();
        }
    }
}
