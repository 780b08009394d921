/*
 * Event argument types carry payloads for communicator actions, simulator actions, shape selection
 * and debugger state. Most store constructor values in get-only properties, but the debugger flag
 * is a public field. Simulator events reuse the communicator type with no device.
 */
using Avalonia;
using Drawio;
using ReactiveUI;
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace ZalbeVik.Module.Models
{
    public class CommunicatorEventArgs : EventArgs
    {
        public CommunicatorEventArgs(Communicator commDev, EventCommExsys action)
        {
            CommDev = commDev;
            Action = action;
        }
        public Communicator CommDev { get; }
        public EventCommExsys Action { get; }
    }// CommunicatorEventArgs
    public class SimulatorEventArgs : CommunicatorEventArgs
    {
        /// <summary>
        /// Passes null as the device, so handlers typed to CommunicatorEventArgs see CommDev as
        /// null for simulator events.
        /// </summary>
        public SimulatorEventArgs(EventCommExsys action)
        :base(null,action)
        {
        }
    }
    public class SelectedCommDevShapeEventArgs : EventArgs
    {
        public SelectedCommDevShapeEventArgs(Shape selectedShape)
        {
            SelectedShape = selectedShape;
        }

        public Shape SelectedShape { get; }
    }// SelectedCommDevShapeEventArgs

    public class DebugerStateEventArgs : EventArgs
    {
        /// <summary>
        /// A public writable field, unlike the other payloads, so any handler can change it after
        /// construction.
        /// </summary>
        public bool ActiveFlag;
        public DebugerStateEventArgs(bool activeFlag)
        {
            ActiveFlag = activeFlag;
        }
    }

}
