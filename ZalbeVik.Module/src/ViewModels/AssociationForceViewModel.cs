/*
 * Displays and edits the forced value of the association's selected connection, reading it from
 * and writing it to the communicator synchronously. The constructor loads the current state
 * through DoUpdateView. The set command parses the edited text with the device value's data type,
 * writes it and loads the state again. The reset command clears the forced value and also loads
 * the state again. Button enablement comes from two things: whether the last read returned a
 * value, and whether that value has its forced flag set.
 */
using System;
using System.Reactive;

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
  public class AssociationForceViewModel : ViewModel
  {
    readonly Communicator commDev;
    public readonly Editor editor;
    readonly AssociationViewModel vmAssociation;

    ReactiveCommand<Unit, Unit> setForcedCommand;
    ReactiveCommand<Unit, Unit> resetForcedCommand;

    /// <summary>
    /// Result of the last read. It is null when the communicator returned nothing, and in that case
    /// forceValueReady stays false.
    /// </summary>
    ForcedValue forcedValue;
    bool forceValueReady;

    public AssociationForceViewModel(Editor editor, Communicator commDev, AssociationViewModel vmAssociation)
    {
      this.editor = editor ?? throw new ArgumentNullException("editor");
      this.commDev = commDev ?? throw new ArgumentNullException("commDev");
      this.vmAssociation = vmAssociation ?? throw new ArgumentNullException("vmAssociation");

      DoUpdateView();
    }


    /// <summary>
    /// Short-circuit evaluation keeps forcedValue from being dereferenced when the last read
    /// returned null.
    /// </summary>
    public bool IsResetButtonEnabled { get { return forceValueReady && forcedValue.SetForcedFlag; } }
    public bool IsSetButtonEnabled { get { return forceValueReady; } }
    /// <summary>
    /// Text bound to the editor. It is empty when the value is not forced, and SetForcedCommand
    /// parses it.
    /// </summary>
    public string ForcedValue { get; set; }



    void DoUpdateButtonState()
    {
      OnPropertyChanged(nameof(IsSetButtonEnabled));
      OnPropertyChanged(nameof(IsResetButtonEnabled));
    }

    void DoUpdateView()
    {
      // Cleared first so that both buttons stay disabled if the read below returns null.
      forceValueReady = false;

      forcedValue = commDev.GetForceConValueSync(vmAssociation.SelectedConn.ID);
      if (forcedValue != null)
      {
        DataValue v = new DataValue(forcedValue.DeviceValue.Value, forcedValue.DeviceValue.DataType);
        // When the forced flag is not set, the field is left empty instead of showing the device
        // value.
        ForcedValue = forcedValue.SetForcedFlag ? Convert.ToString(v) : string.Empty;
        forceValueReady = true;
      }
      else
        ForcedValue = string.Empty;

      // ForcedValue is an auto-property that raises no notification itself, so the change is
      // announced here.
      OnPropertyChanged(nameof(ForcedValue));

      DoUpdateButtonState();
    }

    public ReactiveCommand<Unit, Unit> SetForcedCommand =>
      setForcedCommand ?? (setForcedCommand = ReactiveCommand.Create(() =>
      {
        DataValue dataValue = null;
        // Parses the text using the device value's data type. On failure it logs the message and
        // returns without writing to the device or refreshing the view.
        try { dataValue = new DataValue(ForcedValue, forcedValue.DeviceValue.DataType); }
        catch (Exception ex)
        {
          commDev.LogService.Error(this, ex.Message);
          return;
        }

        ProcessValue processValue = ProcessValueFactory.CreateProcessValue(dataValue);
        commDev.SetForceConValueSync(vmAssociation.SelectedConn.ID, processValue);

        // Reads back so the view shows what the device now holds.
        DoUpdateView();
      }));

    public ReactiveCommand<Unit, Unit> ResetForcedCommand =>
      resetForcedCommand ?? (resetForcedCommand = ReactiveCommand.Create(() =>
      {
        commDev.ResetForceConValueSync(vmAssociation.SelectedConn.ID);
        DoUpdateView();
      }));

  }
}
