/*
 * Wraps a connection point as a check-box row. The Checked setter stores nothing; it raises the
 * handler supplied by the owner, and the owner writes the accepted state back through
 * UpdateCheckState, which notifies only on an actual change. Enabled combines the row's own flag
 * with the debugger state. The constructor subscribes to debugger events, and EventDeregistry
 * unsubscribes from them.
 */
using System;
using IxmeDex.DbAccess;
using IxmeDex.Core;
using ZalbeVik.Reactive;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Culture;
using Avalonia;

namespace ZalbeVik.Module.ViewModels
{
    public class ConnectionPointViewModel : Reactive.ViewModel
    {
        protected readonly Editor editor;
        protected readonly Communicator commDevice;
        protected readonly UnitViewModel unitViewModel;

        public readonly ConnectionPoint connectionPoint;

        private bool check;
        private bool isEnabled;

        /// <summary>
        /// False while the debugger is active. It starts from the communicator's current debug
        /// state and is updated by its events.
        /// </summary>
        public bool isValueEdited = true;

        public ConnectionPointViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, ConnectionPoint connectionPoint, bool check, bool enabled, EventHandler<CheckStateEventArgs> handler)
        {
            this.unitViewModel = unitViewModel ?? throw new ArgumentNullException(nameof(unitViewModel));
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            this.commDevice = commDevice ?? throw new ArgumentNullException(nameof(commDevice));
            this.connectionPoint = connectionPoint ?? throw new ArgumentException(nameof(connectionPoint));

            this.check = check;
            isEnabled = enabled;
            isValueEdited = !commDevice.IsActiveDebug;
            CheckHandler = handler;

            commDevice.OnDebugerState += DoDebugerStateEvent;
        }

        /// <summary>
        /// The communicator's event holds a reference to this view model until this is called.
        /// </summary>
        public void EventDeregistry()
        {
            commDevice.OnDebugerState -= DoDebugerStateEvent;
        }

        private event EventHandler<CheckStateEventArgs> CheckHandler;

        public bool Checked
        {
            get
            {
                return check;
            }
            // The displayed value changes only if the handler calls UpdateCheckState. With no
            // handler, the assignment is ignored.
            set
            {
                CheckHandler?.Invoke(this, new CheckStateEventArgs(value));
            }
        }

        public void UpdateCheckState(bool check)
        {
            if (this.check != check)
            {
                this.check = check;
                OnPropertyChanged(nameof(Checked));
            }
        }

        /// <summary>
        /// True only when the row is enabled and the debugger is inactive.
        /// </summary>
        public bool Enabled
        {
            get 
            {
                return isEnabled && isValueEdited;
            }
        }

        public void SetEnabled()
        {
            isEnabled = true;
            OnPropertyChanged(nameof(Enabled));
        }

        public void SetDisabled()
        {
            isEnabled = false;
            OnPropertyChanged(nameof(Enabled));
        }

        private void DoDebugerStateEvent(object sender, DebugerStateEventArgs e)
        {
            isValueEdited = !e.ActiveFlag;
            OnPropertyChanged(nameof(Enabled));
        }

        /// <summary>
        /// Number, label and name are read from the point's template property on every access.
        /// </summary>
        public ushort Num
        {
            get { return connectionPoint.TemplProperty.Num; }
        }

        public string Label
        {
            get { return connectionPoint.TemplProperty.Label; }
        }

        public string Name
        {
            get { return connectionPoint.TemplProperty.Name; }
        }
    }
}
