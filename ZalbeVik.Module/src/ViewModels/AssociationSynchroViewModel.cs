/*
 * Compares two values of the selected connection, its quality mask and its prep flags, as stored
 * in the project (SelectedConn) against the values read from the device. It can copy them in
 * either direction. Device values are read once in the constructor into deviceValue and read again
 * after each write to the device. When the communicator's TraceMode is on, the checklists can be
 * edited: toggling a bit rebuilds the mask inside deviceValue, and SetParameterCommand writes both
 * values to the device, reads them back and copies any difference into the project through the
 * editor. When TraceMode is off, the four synchro commands each move one value in one direction.
 */
using System;
using System.Reactive;
using System.Collections.ObjectModel;

using ReactiveUI;
using Avalonia.Threading;

using IxmeDex.DOM;
using IxmeDex.DbAccess;
using IxmeDex.Translator;
using ZalbeVik.Reactive;

using ZalbeVik.Module.Models;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.ViewModels
{

  public class AssociationSynchroViewModel : ViewModel
  {
    readonly Communicator commDev;
    public readonly Editor editor;
    readonly AssociationViewModel vmAssociation;

    ReactiveCommand<Unit, Unit> qualityToProjectSynchroCommand;
    ReactiveCommand<Unit, Unit> prepmaskToProjectSynchroCommand;
    ReactiveCommand<Unit, Unit> qualityToDeviceSynchroCommand;
    ReactiveCommand<Unit, Unit> prepmaskToDeviceSynchroCommand;
    ReactiveCommand<Unit, Unit> setParameterCommand;

    /// <summary>
    /// Captured once at construction from commDev.TraceMode. It switches the window title, which
    /// commands are enabled, and whether checklist edits are stored.
    /// </summary>
    bool isDebugMode;
    /// <summary>
    /// Last values read from the device. When null, both project-bound synchro commands are
    /// disabled and the checklists are emptied.
    /// </summary>
    PrepConValue deviceValue;

    public string WindowTitle { get { return !isDebugMode ? Strings.AssociationSynchroPrepTitleWindow : Strings.AssociationWritePrepTitleWindow; } }


    public ObservableCollection<ItemCheckView> QualityDeviceMaskCheckList { get; } = new ObservableCollection<ItemCheckView>();
    public ObservableCollection<ItemCheckView> PrepFlagsDeviceCheckList { get; } = new ObservableCollection<ItemCheckView>();


    public AssociationSynchroViewModel(Editor editor, Communicator commDev, AssociationViewModel vmAssociation)
    {
      this.editor = editor ?? throw new ArgumentNullException("editor");
      this.commDev = commDev ?? throw new ArgumentNullException("commDev");
      this.vmAssociation = vmAssociation ?? throw new ArgumentNullException("vmAssociation");

      isDebugMode = commDev.TraceMode;
      deviceValue = commDev.GetPrepConValue(vmAssociation.SelectedConn.ID);

      DoUpdateDeviceView();
    }


    public bool QualityToProjectSynchroEnabled { get { return !isDebugMode && deviceValue != null; } }
    /// <summary>
    /// Unlike the project-bound flags, this does not require deviceValue. The command itself does
    /// nothing when deviceValue is null.
    /// </summary>
    public bool QualityToDeviceSynchroEnabled { get { return !isDebugMode; } }
    public bool PrepMaskToProjectSynchroEnabled { get { return !isDebugMode && deviceValue != null; } }
    public bool PrepMaskToDeviceSynchroEnabled { get { return !isDebugMode; } }
    public bool SetParameterCommandVisible { get { return isDebugMode; } }
    public bool IsCheckListsCommands { get { return isDebugMode; } }




    void DoUpdateDeviceView()
    {
      DoUpdateQualityDeviceView();
      DoUpdatePrepMaskDeviceView();
    }

    void DoUpdateQualityDeviceView()
    {
      if (deviceValue != null)
      {
        // Each list is filled once, on first use, together with its check handler. Later refreshes
        // only update check states, so the handlers are attached only once.
        if (QualityDeviceMaskCheckList.Count == 0)
          vmAssociation.FillQualityMaskList(QualityDeviceMaskCheckList, DoCheckedQualityDeviceMaskItem);

        // An item is checked when its bit is set. For example, QualityMask 0x0005 checks the items
        // with bitVal 0 and 2.
        foreach (ItemCheckView item in QualityDeviceMaskCheckList)
          item.UpdateChackState((deviceValue.QualityMask & (1 << item.bitVal)) != 0);
      }
      else
        QualityDeviceMaskCheckList.Clear();

      // Both the hex text and the list are announced, so bindings refresh after the check states
      // change.
      OnPropertyChanged(nameof(QualityDeviceValue));
      OnPropertyChanged(nameof(QualityDeviceMaskCheckList));
    }

    void DoUpdatePrepMaskDeviceView()
    {
      if (deviceValue != null)
      {
        if (PrepFlagsDeviceCheckList.Count == 0)
          vmAssociation.FillPrepFlagsList(PrepFlagsDeviceCheckList, DoCheckedPrepFlagsDeviceItem);

        foreach (ItemCheckView item in PrepFlagsDeviceCheckList)
          item.UpdateChackState((deviceValue.PrepFlags & (1 << item.bitVal)) != 0);
      }
      else
        PrepFlagsDeviceCheckList.Clear();

      OnPropertyChanged(nameof(PrepMaskDeviceValue));
      OnPropertyChanged(nameof(PrepFlagsDeviceCheckList));
    }


    public string QualityProjectValue
    {
      get
      {
        if (vmAssociation.SelectedConn == null)
          return string.Empty;
        else
          return $"0x{vmAssociation.SelectedConn.QualityMask:X4}";
      }
    }

    public string QualityDeviceValue
    {
      get
      {
        if (deviceValue == null) return string.Empty;
        return $"0x{deviceValue.QualityMask:X4}";
      }
    }

    private void DoCheckedQualityDeviceMaskItem(object sender, CheckStateEventArgs e)
    {
      // Rebuilds the whole mask from every item. The sender contributes according to e.Check, and
      // the other items according to their Checked state. For example, if bit 1 is already checked
      // and the sender for bit 3 reports Check, the result is 0x000A.
      ushort newMask = 0;
      foreach (ItemCheckView item in QualityDeviceMaskCheckList)
      {
        if (item.Equals(sender))
        {
          if (e.Check)
            newMask |= (ushort)(1 << item.bitVal);
        }
        else
        if (item.Checked)
          newMask |= (ushort)(1 << item.bitVal);
      }

      // Outside trace mode the rebuilt mask is not stored, so deviceValue and the display stay as
      // they were.
      if (isDebugMode)
      {
        deviceValue.QualityMask = newMask;
        DoUpdateQualityDeviceView();
      }
    }


    public string PrepMaskProjectValue
    {
      get
      {
        if (vmAssociation.SelectedConn == null)
          return string.Empty;
        else
          return $"0x{vmAssociation.SelectedConn.PrepFlags:X2}";
      }
    }


    public string PrepMaskDeviceValue
    {
      get
      {
        if (deviceValue == null) return string.Empty;
        return $"0x{deviceValue.PrepFlags:X2}";
      }
    }

    private void DoCheckedPrepFlagsDeviceItem(object sender, CheckStateEventArgs e)
    {
      // Same rebuild rule as the quality mask, but into a byte.
      byte newPrepFlags = 0;

      foreach (ItemCheckView item in PrepFlagsDeviceCheckList)
      {
        if (item.Equals(sender))
        {
          if (e.Check)
            newPrepFlags |= (byte)(1 << item.bitVal);
        }
        else
        if (item.Checked)
          newPrepFlags |= (byte)(1 << item.bitVal);
      }


      if (isDebugMode)
      {
        deviceValue.PrepFlags = newPrepFlags;
        DoUpdatePrepMaskDeviceView();
      }
    }




    public ReactiveCommand<Unit, Unit> QualityToProjectSynchroCommand =>
     qualityToProjectSynchroCommand ?? (qualityToProjectSynchroCommand = ReactiveCommand.Create(() =>
     {
       if (deviceValue != null)
       {
         // The editor is called only when the values differ, so matching values leave the project
         // untouched.
         if (vmAssociation.SelectedConn.QualityMask != deviceValue.QualityMask)
         {
           editor.ChangeQualityMask(vmAssociation.SelectedConn, deviceValue.QualityMask);
           OnPropertyChanged(nameof(QualityProjectValue));
         }
       }
     }));

    public ReactiveCommand<Unit, Unit> PrepMaskToProjectSynchroCommand =>
      prepmaskToProjectSynchroCommand ?? (prepmaskToProjectSynchroCommand = ReactiveCommand.Create(() =>
      {
        if (deviceValue != null)
        {
          if (vmAssociation.SelectedConn.PrepFlags != deviceValue.PrepFlags)
          {
            // Copies the device's prep flags into the project through the editor, then announces
            // the new project text.
            editor.ChangePrepFlags(vmAssociation.SelectedConn, deviceValue.PrepFlags);
            OnPropertyChanged(nameof(PrepMaskProjectValue));
          }
        }
      }));

    public ReactiveCommand<Unit, Unit> QualityToDeviceSynchroCommand =>
      qualityToDeviceSynchroCommand ?? (qualityToDeviceSynchroCommand = ReactiveCommand.Create(() =>
      {
        if (deviceValue != null)
        {
          if (vmAssociation.SelectedConn.QualityMask != deviceValue.QualityMask)
          {
            // Sends the project's quality mask together with the device's current prep flags, so
            // the prep flags on the device are written back unchanged. It then reads the device
            // again and refreshes both lists.
            commDev.SetPrepConValue(vmAssociation.SelectedConn.ID, deviceValue.PrepFlags, vmAssociation.SelectedConn.QualityMask);
            deviceValue = commDev.GetPrepConValue(vmAssociation.SelectedConn.ID);
            DoUpdateDeviceView();
          }
        }
      }));

    public ReactiveCommand<Unit, Unit> PrepMaskToDeviceSynchroCommand =>
      prepmaskToDeviceSynchroCommand ?? (prepmaskToDeviceSynchroCommand = ReactiveCommand.Create(() =>
      {
        if (deviceValue != null)
        {
          if (vmAssociation.SelectedConn.PrepFlags != deviceValue.PrepFlags)
          {
            // Sends the project's prep flags together with the device's current quality mask. The
            // device is then read again in the same way as in the quality command.
            commDev.SetPrepConValue(vmAssociation.SelectedConn.ID, vmAssociation.SelectedConn.PrepFlags, deviceValue.QualityMask);
            deviceValue = commDev.GetPrepConValue(vmAssociation.SelectedConn.ID);
            DoUpdateDeviceView();
          }
        }
      }));

    /// <summary>
    /// Can execute only while deviceValue is non-null and trace mode is on, using the observable
    /// built from PropertyBool at the end of this statement. It writes the locally edited masks to
    /// the device, reads them back, and copies each field that differs into the project.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetParameterCommand =>
      setParameterCommand ?? (setParameterCommand = ReactiveCommand.Create(() =>
      {
        commDev.SetPrepConValue(vmAssociation.SelectedConn.ID, deviceValue.PrepFlags, deviceValue.QualityMask);
        deviceValue = commDev.GetPrepConValue(vmAssociation.SelectedConn.ID);
        DoUpdateDeviceView();

        // The value read back can be null, so it is checked before anything is compared with the
        // project.
        if (deviceValue != null)
        {
          if (vmAssociation.SelectedConn.QualityMask != deviceValue.QualityMask)
          {
            editor.ChangeQualityMask(vmAssociation.SelectedConn, deviceValue.QualityMask);
            OnPropertyChanged(nameof(QualityProjectValue));
          }

          if (vmAssociation.SelectedConn.PrepFlags != deviceValue.PrepFlags)
          {
            editor.ChangePrepFlags(vmAssociation.SelectedConn, deviceValue.PrepFlags);
            OnPropertyChanged(nameof(PrepMaskProjectValue));
          }
        }


      }, new PropertyBool(this, _ => deviceValue != null && isDebugMode).WhenAnyValue(x => x.IsTrue)));

  }

}
