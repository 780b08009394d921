/*
 * Tracks which association is selected in the editor and shows its identifiers, prep flags and
 * quality mask both as hex text and as check-box lists, one box per bit. Four event handlers
 * (editor shape selection, shape addition, association selection and the communicator's shape
 * selection) all feed the SelectedConn setter. That setter refreshes the lists and raises change
 * notifications for the derived properties. Ticking a box rebuilds the whole bit value from every
 * box and passes it to the editor only when it differs from the stored value. Communicator events
 * re-evaluate the control and force button states on the UI thread, and debugger state switches
 * the editing flags.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Drawio;
using IxmeDex.DbAccess;
using System.Reactive;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Views;
using ZalbeVik.Module.Culture;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace ZalbeVik.Module.ViewModels
{
    public class AssociationViewModel : Reactive.ViewModel
    {
        /// <summary>
        /// Supplies the connection and heartbeat events and the device state that gate the control
        /// and force buttons. It is also handed to the dialogs that the commands open.
        /// </summary>
        protected readonly Communicator commDevice;
        private readonly Editor editor;
        /// <summary>
        /// Unit view model whose unit selection is cleared when an association becomes selected.
        /// </summary>
        private UnitViewModel owner;
        /// <summary>
        /// Backing field for SelectedConn. The derived properties read it and return an empty
        /// string or false when it is null.
        /// </summary>
        private Association selectedConn;
        private bool hasAss = false;

        public Association SelectedConn
        {
            get { return selectedConn; }
            // The setter has no equality check, so assigning the same association again still
            // refreshes the lists and notifications. A non-null value clears the owner's selected
            // unit when the owner has a module, leaving only the association selected.
            set 
            {
                selectedConn = value;
                if (selectedConn != null)
                {
                    if (owner.HasModule)
                    {
                        owner.SelectedUnit = null;
                    }
                    HasAss = true;
                    DoUpdateViewState();
                }
                else
                {
                    HasAss = false;
                    DoUpdateViewState();
                }
            }
        }

        /// <summary>
        /// False with no selection; otherwise the editor decides whether the association is
        /// visible.
        /// </summary>
        public bool Visible
        {
            get 
            {
                if(selectedConn == null)
                {
                    return false;
                }
                return editor.CheckVisibleAssociation(selectedConn);                
            }
        }

        /// <summary>
        /// The check-box lists are built lazily on the first refresh that has a selection and are
        /// cleared when the selection is null, so they exist only while an association is selected.
        /// Each item's state is read from its bit. For example, quality mask 0x000A sets bits 1 and
        /// 3, so the second and fourth quality items are checked.
        /// </summary>
        private void DoUpdateViewState()
        {
            if (selectedConn != null)
            {
                // Once built, the lists are reused across selections and only their check states
                // change.
                if (PrepFlagsCheckList.Count == 0)
                {
                    FillPrepFlagsList(PrepFlagsCheckList, DoCheckedPrepFlagsItem);
                }
                foreach (var prepFlag in PrepFlagsCheckList)
                {
                    prepFlag.UpdateChackState((selectedConn.PrepFlags & (0x01 << prepFlag.bitVal)) != 0);
                }

                if (QualityMaskCheckList.Count == 0)
                {
                    FillQualityMaskList(QualityMaskCheckList, DoCheckedQualityMaskItem);
                }
                foreach (var qualityMask in QualityMaskCheckList)
                {
                    qualityMask.UpdateChackState((selectedConn.QualityMask & (uint)(0x01 << qualityMask.bitVal)) != 0);
                }
            }
            else
            {
                ClearLists();
            }

            // Most of these read selectedConn, so they must be re-raised after the selection
            // changes. The two button states are raised here as well.
            OnPropertyChanged(nameof(ID));
            OnPropertyChanged(nameof(FullID));
            OnPropertyChanged(nameof(Visible));
            OnPropertyChanged(nameof(PrepFlags));
            OnPropertyChanged(nameof(QualityMask));
            OnPropertyChanged(nameof(IsControlButtonEnabled));
            OnPropertyChanged(nameof(IsForceButtonEnabled));
        }

        public string ID
        {
            get 
            {
                if (selectedConn == null)
                {
                    return string.Empty;
                }
                return selectedConn.ID.ToString();
            }
        }

        public string FullID
        {
            get
            {
                if (selectedConn == null)
                {
                    return string.Empty;
                }
                // Six slots in order: source unit type label, source ID and source output label,
                // then destination unit type label, destination ID and destination input label.
                return string.Format(Strings.FullAssociationIDFormat, selectedConn.Source.UnitType.Label, selectedConn.Source.ID, selectedConn.SrcOut.Label,
                    selectedConn.Destination.UnitType.Label, selectedConn.Destination.ID, selectedConn.DstIn.Label);
            }
        }

        public bool HasAss
        {
            get
            {
                return hasAss;
            }
            set
            {
                hasAss = value;
                OnPropertyChanged(nameof(HasAss));
            }
        }

        public string PrepFlags
        {
            get
            {
                if (selectedConn == null)
                {
                    return string.Empty;
                }
                // Two upper-case hex digits; for example, prep flags 5 gives "0x05".
                return string.Format("0x{0:X2}", selectedConn.PrepFlags);
            }
        }

        /// <summary>
        /// Rebuilds the whole prep-flag byte instead of toggling one bit. The sender contributes
        /// its bit from e.Check, and every other item contributes its current Checked. With only
        /// bit 0 in the list, checking it gives 0x01 and unchecking it gives 0x00. The result goes
        /// to the editor only when it differs from the stored value.
        /// </summary>
        private void DoCheckedPrepFlagsItem(object sender, CheckStateEventArgs e)
        {
            byte prepFlags = 0;
            foreach (var prepFlag in PrepFlagsCheckList)
            {
                if (prepFlag.Equals(sender))
                {
                    if (e.Check)
                    {
                        prepFlags |= (byte)(0x01 << prepFlag.bitVal);
                    }
                }
                else
                {
                    if (prepFlag.Checked)
                    {
                        prepFlags |= (byte)(0x01 << prepFlag.bitVal);
                    }
                }
            }
            // Skipping an equal value keeps the editor from recording a change that alters
            // nothing.
            if (selectedConn.PrepFlags != prepFlags)
            {
                editor.ChangePrepFlags(selectedConn, prepFlags);
            }
        }

        public ObservableCollection<ItemCheckView> PrepFlagsCheckList { get; private set; } = new ObservableCollection<ItemCheckView>();

        public string QualityMask
        {
            get
            {
                if (selectedConn == null)
                {
                    return string.Empty;
                }
                // Four hex digits; for example, mask 3 gives "0x0003".
                return string.Format("0x{0:X4}", selectedConn.QualityMask);
            }
        }

        /// <summary>
        /// Same rebuild as for prep flags, over four bits. With bit 0 already checked, checking bit
        /// 2 produces 0x0005, which is sent only if the stored mask is different.
        /// </summary>
        private void DoCheckedQualityMaskItem(object sender, CheckStateEventArgs e)
        {
            ushort qualityMask = 0;
            foreach (var quality in QualityMaskCheckList)
            {
                if (quality.Equals(sender))
                {
                    if (e.Check)
                    {
                        qualityMask |= (ushort)(0x0001 << quality.bitVal);
                    }
                }
                else
                {
                    if (quality.Checked)
                    {
                        qualityMask |= (ushort)(0x0001 << quality.bitVal);
                    }
                }
            }
            if (selectedConn.QualityMask != qualityMask)
            {
                editor.ChangeQualityMask(selectedConn, qualityMask);
            }
        }

        public ObservableCollection<ItemCheckView> QualityMaskCheckList { get; private set; } = new ObservableCollection<ItemCheckView>();

        /// <summary>
        /// Emptying the lists makes the next selection rebuild them with fresh items.
        /// </summary>
        private void ClearLists()
        {
            PrepFlagsCheckList.Clear();
            QualityMaskCheckList.Clear();
        }

        /// <summary>
        /// Both editing flags always move together. They are raised explicitly because their
        /// private setters send no notification.
        /// </summary>
        private void SetEditMode(bool allowFlag)
        {
            IsPrepFlagsEditing = IsQualityMaskEditing = allowFlag;
            OnPropertyChanged(nameof(IsPrepFlagsEditing));
            OnPropertyChanged(nameof(IsQualityMaskEditing));
        }

        /// <summary>
        /// True until the debugger reports an active state.
        /// </summary>
        public bool IsPrepFlagsEditing { get; private set; } = true;

        public bool IsQualityMaskEditing { get; private set; } = true;

        /// <summary>
        /// Adds one item, for bit 0. The handler's Invoke is passed as the item's callback.
        /// </summary>
        public void FillPrepFlagsList(ObservableCollection<ItemCheckView> itemChecks, EventHandler<CheckStateEventArgs> doCheckedHandler)
        {
            itemChecks.Add(new ItemCheckView(0, Strings.TextInversion, false, doCheckedHandler.Invoke));
        }

        /// <summary>
        /// Adds bits 0 to 3 in order, matching the four-digit mask shown by QualityMask.
        /// </summary>
        public void FillQualityMaskList(ObservableCollection<ItemCheckView> itemChecks, EventHandler<CheckStateEventArgs> doCheckedHandler)
        {
            itemChecks.Add(new ItemCheckView(0, Strings.TextMaskOverflow, false, doCheckedHandler.Invoke));
            itemChecks.Add(new ItemCheckView(1, Strings.TextMaskSource, false, doCheckedHandler.Invoke));
            itemChecks.Add(new ItemCheckView(2, Strings.TextMaskAlgoritm, false, doCheckedHandler.Invoke));
            itemChecks.Add(new ItemCheckView(3, Strings.TextMaskValueForce, false, doCheckedHandler.Invoke));
        }

        /// <summary>
        /// All three dependencies are required. Subscribes here to the editor and communicator
        /// events that drive selection, button state and edit mode.
        /// </summary>
        public AssociationViewModel(Editor editor, Communicator commDevice, UnitViewModel owner)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            this.commDevice = commDevice ?? throw new ArgumentNullException(nameof(commDevice));
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));

            editor.OnSelected += DoSelectedShape;
            editor.OnShapeAdded += DoAddedShape;
            editor.OnSelectedAssociation += DoSelectedAssociation;
            commDevice.OnDeviceHeartbeat += DoDeviceHeartbeat;
            commDevice.OnCommunicatorEvent += DoCommunicatorEvent;
            commDevice.OnSelectedCommDevShape += DoSelectedCommDevShape;
            commDevice.OnDebugerState += DoDebugerStateEvent;
        }

        /// <summary>
        /// An association is taken only when exactly one shape is selected and its data is an
        /// Association. Multiple, empty or non-association selections clear it.
        /// </summary>
        private void DoSelectedShape(object sender, EventArgs e)
        {   
            if (editor.Selected.Count() == 1)
            {
                if (editor.Selected.First().Data != null && editor.Selected.First().Data is Association)
                {
                    SelectedConn = editor.Selected.First().Data as Association;
                }
                else
                {
                    SelectedConn = null;
                }
            }
            else
            {
                SelectedConn = null;
            }    
        }

        /// <summary>
        /// Same rule for a shape chosen through the communicator; a null shape clears the
        /// selection.
        /// </summary>
        private void DoSelectedCommDevShape(object sender, SelectedCommDevShapeEventArgs e)
        {
            if (e.SelectedShape != null && e.SelectedShape.Data is Association)
            {
                SelectedConn = e.SelectedShape.Data as Association;
            }
            else
            {
                SelectedConn = null;
            }
        }

        private void DoAddedShape(object sender, ShapeEventArgs e)
        {
            // An undone add shows the selection that the editor has put back.
            if (!e.Executed)
            {
                DoSelectedShape(sender, e);
                return;
            }
            // A completed addition drops any association selection.
            if (SelectedConn != null)
            {
                SelectedConn = null;
            }
        }

        private void DoSelectedAssociation(object sender, SelectedAssociationEventArgs e)
        {
            if (e.SelectedAssociation != null)
            {
                SelectedConn = e.SelectedAssociation;
            }
            else
            {
                SelectedConn = null;
            }           
        }

		/// <summary>
		/// Returns true only when the algorithm is ready, the communicator is connected, the
		/// device's project ID equals the string form of the open document's unique ID, and the
		/// editor holds the main document. Any failed check gives false.
		/// </summary>
		private bool GetControlButtonEnabled()
        {
            if (commDevice.AlgoritmReady && commDevice.CommState == StateCommExsys.Connected)
            {
                if (commDevice.ProjectUniqueID.Equals(editor.Document.UniqueId.ToString()))
                {
                    return editor.IsMainDoc;
                }
            }
            return false;
        }

        /// <summary>
        /// Both communicator events lead to the same refresh of the button states.
        /// </summary>
        private void DoCommunicatorEvent(object sender, CommunicatorEventArgs e)
        {
            DeviceStateDispatch();
        }

        private void DoDeviceHeartbeat(object sender, EventArgs e)
        {
            DeviceStateDispatch();
        }

        /// <summary>
        /// An active debugger turns editing off; an inactive one turns it back on.
        /// </summary>
        private void DoDebugerStateEvent(object sender, DebugerStateEventArgs e)
        {
            SetEditMode(!e.ActiveFlag);
        }

        /// <summary>
        /// Communicator events can arrive on another thread. In that case the method posts itself
        /// to the Avalonia UI dispatcher and raises the notifications when it runs there.
        /// </summary>
        private void DeviceStateDispatch()
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                OnPropertyChanged(nameof(IsControlButtonEnabled));
                OnPropertyChanged(nameof(IsForceButtonEnabled));
            }
            else
            {
                Dispatcher.UIThread.InvokeAsync(DeviceStateDispatch, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Created once, on first read. Running it opens the synchronisation dialog modally, owned
        /// by the editor's dialog-service owner window, and passes this view model to it. The
        /// command has no can-execute condition of its own.
        /// </summary>
        private ReactiveCommand<Unit, Unit> synchroCommand;
        public ReactiveCommand<Unit, Unit> SynchroCommand
        {
            get
            {
                return synchroCommand ?? (synchroCommand = ReactiveCommand.Create(()=> 
                {
                    AssociationSynchroViewModel model = new AssociationSynchroViewModel(editor, commDevice, this);
                    AssociationSynchroView view = new AssociationSynchroView()
                    {
                        DataContext = model,
                    };
                    view.ShowDialog(editor.DialogService.Owner as Window);

                }));
            }
        }

        /// <summary>
        /// Re-evaluated on every read; DeviceStateDispatch and each selection refresh raise its
        /// change notification.
        /// </summary>
        public bool IsControlButtonEnabled
        {
            get
            {
                return GetControlButtonEnabled();
            }
        }

        public bool IsHintControlButton => true;

        private ReactiveCommand<Unit, Unit> forceCommand;
        /// <summary>
        /// Same lazy pattern as SynchroCommand, but opens the force dialog.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ForceCommand
        {
            get
            {
                return forceCommand ?? (forceCommand = ReactiveCommand.Create(()=> 
                {
                    AssociationForceViewModel model = new AssociationForceViewModel(editor, commDevice, this);
                    AssociationForceView view = new AssociationForceView()
                    {
                        DataContext = model,
                    };
                    view.ShowDialog(editor.DialogService.Owner as Window);
                }));
            }
        }

        /// <summary>
        /// Uses the same four conditions as the control button.
        /// </summary>
        public bool IsForceButtonEnabled
        {
            get
            {
                return GetControlButtonEnabled();
            }
        }

        public bool IsHintForceButton => true;
    }
}
