/*
 * View models for parameter properties, which, unlike constants, can also be worked on against a
 * connected device. ParameterViewModel listens to the communicator's heartbeat and communicator
 * events and re-raises IsControlButtonEnabled on the UI thread. Its control button is enabled only
 * when the device is connected, ready and bound to the current main document, and it offers a
 * synchronisation dialog. The Btn* subclasses map stored values to text, a single enum choice or a
 * bit-mask check list. ConvertDataValueToViewObject applies the same mapping to a DataValue passed
 * in from outside. ParameterViewModelFactory picks the subclass.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using DrawioSELRIREN.Controls;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Views;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// Shows the parameter as plain text, with empty text when nothing is stored.
    /// </summary>
    public class BtnTextParameterViewModel : ParameterViewModel
    {
        public BtnTextParameterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
        }

        protected override object GetPropertyValue()
        {
            if (ConnProperty != null)
                return Convert.ToString(((Parameter)ConnProperty).Value);
            else
                return string.Empty;
        }

        protected override void SetPropertyValue(object value)
        {
            // Blank input is written as 0 rather than null, so, unlike a constant, clearing the
            // text updates or creates the parameter instead of deleting it. Other input is stored
            // untrimmed.
            object val = (value.ToString().Trim().Equals(string.Empty)) ? 0 : value;
            base.SetPropertyValue(val);
        }
    }

    /// <summary>
    /// Shows the parameter as one choice from the property's enum; Items is filled once, in the
    /// enum's own order.
    /// </summary>
    public class BtnListParameterViewModel : ParameterViewModel
    {
        public ObservableCollection<ItemEnumView> Items { get; }

        public BtnListParameterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
            Items = new ObservableCollection<ItemEnumView>();
            foreach (var step in editor.GetEnumForProperty(templProperty))
            {
                Items.Add(new ItemEnumView(step));
            }
        }
        /// <summary>
        /// Matches the DataValue, converted to string, against item Values. A null DataValue falls
        /// back to the "0" item, and no match gives null.
        /// </summary>
        public override object ConvertDataValueToViewObject(DataValue value)
        {
            if (value != null)
                return Items.FirstOrDefault(a => a.enumItem.Value.Equals(Convert.ToString(value)));
            return Items.FirstOrDefault(a => a.enumItem.Value.Equals("0"));
        }

        protected override object GetPropertyValue()
        {
            if (ConnProperty != null)
                return Items.FirstOrDefault(a => a.enumItem.Value.Equals(Convert.ToString(((Parameter)ConnProperty).Value)));
            return Items.FirstOrDefault(a => a.enumItem.Value.Equals("0"));
        }
        protected override void SetPropertyValue(object value)
        {
            // An item with an empty Value is written as 0. "0" is stored as the string itself and
            // never deleted. The cast throws for anything that is not an ItemEnumView.
            object val = (((ItemEnumView)value).enumItem.Value.Equals(string.Empty)) ? 0 : ((ItemEnumView)value).enumItem.Value;
            base.SetPropertyValue(val);
        }
    }
    /// <summary>
    /// Shows the parameter as a bit mask with one ItemCheckView per bit.
    /// </summary>
    public class BtnCheckListParameterViewModel : ParameterViewModel
    {
        public ObservableCollection<ItemEnumView> Items { get; }

        public ObservableCollection<ItemCheckView> CheckList { get; }

        public BtnCheckListParameterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                        GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
            CheckList = new ObservableCollection<ItemCheckView>();

            List<EnumItem> enums = editor.GetEnumForProperty(templProperty);
            if (enums.Count > 0)            // Если конечное свойство маска битов
            {
                foreach (var step in enums)
                {
                    CheckList.Add(new ItemCheckView(Convert.ToByte(step.Value), step.Descrition, false, DoCheckedItem));
                }
            }
            else  // если значение маски не определено
            {
                // Without an enum, 32 generic bits are offered whatever the parameter's type,
                // matching the uint mask built in DoCheckedItem.
                for (byte i = 0; i < 32; i++)
                {
                    CheckList.Add(new ItemCheckView(i, string.Format(Strings.BitItem, i), false, DoCheckedItem));
                }
            }
        }
        // checked or unchecked
        private void DoCheckedItem(object sender, CheckStateEventArgs e)
        {
            // Builds the new mask just as the constant check list does: the clicked item's bit
            // comes from e.Check and the others from their current state. For example, bits 1 and
            // 4 set, with bit 1 now unchecked, gives 16.
            uint val = 0;
            // user click
            foreach (var item in CheckList)
            {
                if (item.Equals(sender))
                {
                    if (e.Check)
                        val |= (uint)(1 << item.bitVal);
                    continue;
                }
                //  save state
                if (item.Checked)
                    val |= (uint)(1 << item.bitVal);
            }
            SetPropertyValue(val);
        }

        /// <summary>
        /// Pushes the DataValue mask into the check items, clearing all of them when it is null,
        /// and always returns null.
        /// </summary>
        public override object ConvertDataValueToViewObject(DataValue value)
        {
            object result = null;
            if (value == null)
            {
                foreach (var step in CheckList)
                {
                    step.UpdateChackState(false);
                }
            }
            else
            {
                var val = Convert.ToUInt32(value);
                foreach (var step in CheckList)
                {
                    step.UpdateChackState((val & (1 << step.bitVal)) != 0);
                }
            }
            return result;
        }

        protected override object GetPropertyValue()
        {
            object result = null;
            // Same syncing as ConvertDataValueToViewObject, but from the stored Parameter; an
            // absent parameter clears every bit.
            if (ConnProperty == null)
            {
                foreach (var step in CheckList)
                {
                    step.UpdateChackState(false);
                }
            }
            else
            {
                var val = Convert.ToUInt32(((Parameter)ConnProperty).Value);
                foreach (var step in CheckList)
                {
                    step.UpdateChackState((val & (1 << step.bitVal)) != 0);
                }
            }
            return result;
        }
        protected override void SetPropertyValue(object value)
        {
            // Unlike the constant check list, a mask of 0 is passed on as is, so clearing every
            // bit stores 0 rather than deleting the parameter.
            base.SetPropertyValue(value);
        }
    }

    /// <summary>
    /// Base for parameter view models. It ties the view model to the communicator's device state
    /// and shows a control button.
    /// </summary>
    public class ParameterViewModel : PropertyViewModel
    {
        public ParameterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
            // UnitViewModel removes these handlers (EventDeregistry) when it drops the view model.
            commDevice.OnDeviceHeartbeat += DoDeviceHeartbeat;
            commDevice.OnCommunicatorEvent += DoCommunicatorEvent;
        }

        public override void EventDeregistry()
        {
            // The base call removes the debugger-state handler that PropertyViewModel subscribed
            // in its constructor.
            base.EventDeregistry();
            commDevice.OnDeviceHeartbeat -= DoDeviceHeartbeat;
            commDevice.OnCommunicatorEvent -= DoCommunicatorEvent;
        }

        private void DoCommunicatorEvent(object sender, CommunicatorEventArgs e)
        {
            DeviceStateDispatch();
        }

        private void DoDeviceHeartbeat(object sender, EventArgs e)
        {
            DeviceStateDispatch();
        }

        private void DeviceStateDispatch()
        {
            // Communicator events may arrive off the UI thread. In that case the method re-posts
            // itself through the dispatcher, so the IsControlButtonEnabled notification is raised
            // only on the UI thread.
            if (Dispatcher.UIThread.CheckAccess())
                OnPropertyChanged(nameof(IsControlButtonEnabled));
            else
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    DeviceStateDispatch();
                }, DispatcherPriority.Normal);
            }
        }
        protected override bool GetControlButtonView()
        {
            return true;
        }
        protected override bool GetControlButtonEnabled()
        {
            // Every condition must hold: the device algorithm is ready, the state is Connected,
            // the device's project id equals the open document's UniqueId as a string, and this
            // editor holds the main document. Even then, a read-only property keeps the button
            // disabled.
            if (commDevice.AlgoritmReady && commDevice.CommState == StateCommExsys.Connected)
                if (commDevice.ProjectUniqueID.Equals(editor.Document.UniqueId.ToString()) && editor.IsMainDoc)
                {
                    return !ReadOnly;
                }
            return false;
        }

        protected override bool GetEnabledSimpleProp()
        {
            // Whether the value can be edited here comes from editor.CheckExcludedProperty for
            // this tag and template property.
            return editor.CheckExcludedProperty(Tag, TemplProperty);
        }
        public virtual object ConvertDataValueToViewObject(DataValue value)
        {
            // Default mapping for plain parameters: the DataValue converted to a string, with null
            // staying null.
            return (value != null) ? Convert.ToString(value) : null;
        }
        #region COMMANDS
        private ReactiveCommand<Unit, Unit> synchroCommand;

        public ReactiveCommand<Unit, Unit> SynchroCommand
        {
            get
            {
                // Created on first access and then reused. It opens ParamSynchroView bound to a
                // new ParamSynchroViewModel for this parameter, with the dialog service's Owner as
                // owner window when it is a Window.
                return synchroCommand ?? (synchroCommand = ReactiveCommand.Create(() =>
                {
                    ParamSynchroViewModel model = new ParamSynchroViewModel(editor, commDevice, this);
                    ParamSynchroView dlg = new ParamSynchroView() { DataContext = model };
                    dlg.ShowDialog(editor.DialogService.Owner as Window);
                }));
            }
        }
        #endregion
    }

    /// <summary>
    /// Picks the parameter view model from the property's view control: enum gives a list and bit
    /// mask gives a check list.
    /// </summary>
    public static class ParameterViewModelFactory
    {
        public static ParameterViewModel Create(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
        {
            PropertyEdititedView viewType = PropertyEdititedView.Simple;
            ViewCtrlItem viewCtrl = editor.DBService.GetPropertyViewCtrl(templProperty);
            if (viewCtrl != null)
            {
                // Only enum and bit-mask controls are checked, enum first. There is no file-name
                // or type-based fallback as there is for constants; everything else becomes the
                // text view model.
                if (viewCtrl.HasEnum() != null)
                    viewType = PropertyEdititedView.List;
                else if (viewCtrl.HasBitMask() != null)
                    viewType = PropertyEdititedView.CheckList;
            }

            switch (viewType)
            {
                case PropertyEdititedView.List:
                    return new BtnListParameterViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
                case PropertyEdititedView.CheckList:
                    return new BtnCheckListParameterViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
                default:
                    return new BtnTextParameterViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
            }
        }
    }
}
