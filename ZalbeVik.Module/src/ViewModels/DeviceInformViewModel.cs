/*
 * Information page that shows the device type, firmware, project identity, device state and device
 * time, all taken from the communicator, plus shutdown, apply and undo commands. The getters read
 * commDev on every call, and the class raises PropertyChanged when communicator events arrive.
 * EventRegistry attaches three handlers and EventDeregistry detaches them. Each handler moves its
 * work onto the Avalonia UI thread by posting itself there through InvokeAsync when it is called
 * from another thread. Device-info events refresh the identity fields, while link and heartbeat
 * events refresh the state, the time and the command enable flags.
 */
using System;
using System.Reactive;

using ReactiveUI;
using Avalonia.Threading;

using ZalbeVik.Reactive;
using ZalbeVik.Module.Models;

using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.ViewModels
{
  class DeviceInformViewModel : ViewModel, IDeviceViewModel
  {
    readonly Communicator commDev;

    public string Title { get { return Strings.DeviceInformationPageTitle; } }

    bool isVisible;


    public DeviceInformViewModel(Communicator commDev)
    {
      this.commDev = commDev ?? throw new ArgumentNullException("commDev");
    }

    /// <summary>
    /// Setting Visible to either value announces the communication type and the identity fields. It
    /// does not announce the state or time fields.
    /// </summary>
    public bool Visible
    {
      get { return isVisible; }
      set
      {
        isVisible = value;
        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(CommunicationType));
        UpdateProperties();
      }
    }

    public DeviceViewMode Mode { get { return DeviceViewMode.Inform; } }

    public string CommunicationType
    {
      get
      {
        // Any CommExSys value other than Device is shown as the simulator text.
        if (commDev.CommExSys == TypeCommExsys.Device)
          return Strings.DeviceTextB;
        else
          return Strings.SimulatorTextB;
      }
    }

    void UpdateProperties()
    {
      OnPropertyChanged(nameof(DeviceType));
      OnPropertyChanged(nameof(FirmwareVersion));
      OnPropertyChanged(nameof(FirmwareRelease));

      OnPropertyChanged(nameof(ProjectName));
      OnPropertyChanged(nameof(ProjectVersion));
      OnPropertyChanged(nameof(ProjectUniqueID));
    }

    private void UpdateHeartbeatInfo()
    {
      OnPropertyChanged(nameof(DeviceState));
      OnPropertyChanged(nameof(DeviceTime));

      OnPropertyChanged(nameof(ShutdownCommandEnabled));
      OnPropertyChanged(nameof(ApplyCommandEnabled));
      OnPropertyChanged(nameof(UndoCommandEnabled));
    }

    void DeviceInfoDispatch()
    {
      // Off the UI thread, the method posts itself to the UI thread, where CheckAccess then
      // succeeds and the update runs.
      if (Dispatcher.UIThread.CheckAccess())
        UpdateProperties();
      else
        Dispatcher.UIThread.InvokeAsync(() => DeviceInfoDispatch());
    }

    void DoDeviceInfo(object sender, EventArgs e)
    {
      DeviceInfoDispatch();
    }

    void DeviceLinkDispatch()
    {
      // Link events refresh the same state, time and enable set as heartbeats.
      if (Dispatcher.UIThread.CheckAccess())
        UpdateHeartbeatInfo();
      else
        Dispatcher.UIThread.InvokeAsync(() => DeviceLinkDispatch());
    }

    void DoCommunicatorAction(object sender, CommunicatorEventArgs e)
    {
      DeviceLinkDispatch();
    }

    void DeviceHertbeatInfoDispatch()
    {
      if (Dispatcher.UIThread.CheckAccess())
        UpdateHeartbeatInfo();
      else
        Dispatcher.UIThread.InvokeAsync(() => DeviceHertbeatInfoDispatch());
    }

    void DoDeviceHeartbeat(object sender, EventArgs e)
    {
      DeviceHertbeatInfoDispatch();
    }

    /// <summary>
    /// Uses +=, so calling this twice without EventDeregistry subscribes each handler twice, and
    /// every event then triggers two refreshes.
    /// </summary>
    public void EventRegistry()
    {
      commDev.OnDeviceInfo += DoDeviceInfo;
      commDev.OnCommunicatorEvent += DoCommunicatorAction;
      commDev.OnDeviceHeartbeat += DoDeviceHeartbeat;
    }

    public void EventDeregistry()
    {
      commDev.OnDeviceInfo -= DoDeviceInfo;
      commDev.OnCommunicatorEvent -= DoCommunicatorAction;
      commDev.OnDeviceHeartbeat -= DoDeviceHeartbeat;
    }

    public string DeviceType { get { return commDev.DeviceType; } }

    public string FirmwareVersion { get { return commDev.FirmwareVersion; } }

    public string FirmwareRelease { get { return commDev.FirmwareRelease; } }

    public string ProjectName { get { return commDev.ProjectName; } }

    public string ProjectVersion { get { return commDev.ProjectVersion; } }

    /// <summary>
    /// Upper-cases the identifier using the current culture.
    /// </summary>
    public string ProjectUniqueID { get { return commDev.ProjectUniqueID.ToUpper(); } }

    public string DeviceState { get { return commDev.DeviceStateStr; } }

    public string DeviceTime
    {
      get
      {
        string v = string.Empty;
        // A DateTime whose year is 1, as default(DateTime) has, is shown as empty. Any other value
        // is converted to local time and formatted with the current culture.
        if (commDev.DeviceTime.Year != 1)
          v = commDev.DeviceTime.ToLocalTime().ToString();
        return v;
      }
    }

    /// <summary>
    /// Shutdown is enabled for every device state except Unknown.
    /// </summary>
    public bool ShutdownCommandEnabled { get { return commDev.DeviceState != StateDeviceExsys.Unknown; } }

    ReactiveCommand<Unit, Unit> shutdownCommand;
    public ReactiveCommand<Unit, Unit> ShutdownCommand =>
      shutdownCommand ?? (shutdownCommand = ReactiveCommand.Create(() =>
      {
        // The command has no can-execute condition of its own. Its enablement comes from
        // ShutdownCommandEnabled, which is refreshed on heartbeat and link events.
        commDev.ShutdownDevice();
      }));

    /// <summary>
    /// Apply and undo share one condition: the device is in WaitApply.
    /// </summary>
    public bool ApplyCommandEnabled { get { return commDev.DeviceState == StateDeviceExsys.WaitApply; } }

    ReactiveCommand<Unit, Unit> applyCommand;
    public ReactiveCommand<Unit, Unit> ApplyCommand =>
      applyCommand ?? (applyCommand = ReactiveCommand.Create(() =>
      {
        commDev.ApplyDeviceProject();
      }));

    public bool UndoCommandEnabled { get { return commDev.DeviceState == StateDeviceExsys.WaitApply; } }

    ReactiveCommand<Unit, Unit> undoCommand;
    public ReactiveCommand<Unit, Unit> UndoCommand =>
      undoCommand ?? (undoCommand = ReactiveCommand.Create(() =>
      {
        commDev.UndoDeviceProject();
      }));
  }
}
