/*
 * License page that lets the user save the device key to a file and upload a license file, and
 * that shows the device unique ID and the required and actual license counts. UpdateProperties
 * recomputes hasLicenseBlocking from the connection state, which disables both file commands while
 * not connected. It runs when Visible is set, on license-info events and on disconnect events.
 * Heartbeats re-evaluate only the two enable flags. Every event handler runs its work on the
 * Avalonia UI thread, posting itself there when called from another thread.
 */
using System;
using System.IO;
using System.Reactive;

using ReactiveUI;

using IxmeDex.DOM;
using IxmeDex.Core;

using ZalbeVik.Reactive;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.ViewModels
{
  class DeviceLicenseViewModel : ViewModel, IDeviceViewModel
  {
    readonly Communicator commDev;
    readonly Document document;
    readonly IDialogService dialogSrvc;

    public string Title { get { return Strings.ProjectLicensePageTitle; } }

    bool isVisible;


    public DeviceLicenseViewModel(Communicator commDev, Document document, IDialogService dialogService)
    {
      this.commDev = commDev ?? throw new ArgumentNullException("commDev");
      this.document = document ?? throw new ArgumentNullException("document");
      this.dialogSrvc = dialogService ?? throw new ArgumentNullException("dialogService");
    }

    public bool Visible
    {
      get { return isVisible; }
      set
      {
        // Setting Visible to either value recomputes the blocking flag and announces all displayed
        // fields.
        isVisible = value;
        OnPropertyChanged(nameof(Visible));
        UpdateProperties();
      }
    }

    public DeviceViewMode Mode { get { return DeviceViewMode.License; } }



    /// <summary>
    /// Changed only in UpdateProperties. It therefore reflects the connection state at the last
    /// full refresh, not at the current heartbeat.
    /// </summary>
    bool hasLicenseBlocking = false;
    void UpdateProperties()
    {
      if (commDev.CommState != StateCommExsys.Connected)
      {
        hasLicenseBlocking = true;
      }
      else
      {
        hasLicenseBlocking = false;
      }


      // These string literals must match the property names below, so renaming a property also
      // requires editing them.
      OnPropertyChanged("DownloadKeyCommandEnabled");
      OnPropertyChanged("UploadLicCommandEnabled");
      OnPropertyChanged("DeviceUniqID");
      OnPropertyChanged("RequiredLicCount");
      OnPropertyChanged("ActualLicCount");
    }

    void DeviceLinkDispatch(CommunicatorEventArgs e)
    {
      // Connecting events reach this method, but only Disconnected triggers a refresh, which runs
      // once the call is on the UI thread.
      if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
      {
        if (e.Action == EventCommExsys.Disconnected)
          UpdateProperties();
      }
      else
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => DeviceLinkDispatch(e));
    }

    void DoCommunicatorAction(object sender, CommunicatorEventArgs e)
    {
      // Other communicator actions are ignored by this page.
      if (e.Action == EventCommExsys.Connecting || e.Action == EventCommExsys.Disconnected)
        DeviceLinkDispatch(e);
    }

    public void EventRegistry()
    {
      commDev.OnCommunicatorEvent += DoCommunicatorAction;

      commDev.OnLicenseInfo += DoLicenseInfo;
      commDev.OnDeviceHeartbeat += DoDeviceHeartbeat;
    }

    public void EventDeregistry()
    {
      commDev.OnCommunicatorEvent -= DoCommunicatorAction;

      commDev.OnLicenseInfo -= DoLicenseInfo;
      commDev.OnDeviceHeartbeat -= DoDeviceHeartbeat;
    }

    void LicenseInfoDispatch()
    {
      if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        UpdateProperties();
      else
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => LicenseInfoDispatch());
    }

    void DoLicenseInfo(object sender, EventArgs e)
    {
      LicenseInfoDispatch();
    }


    /// <summary>
    /// Re-evaluates the enable flags so they follow DeviceState, but uses the existing
    /// hasLicenseBlocking value.
    /// </summary>
    private void UpdateHeartbeatInfo()
    {
      OnPropertyChanged(nameof(DownloadKeyCommandEnabled));
      OnPropertyChanged(nameof(UploadLicCommandEnabled));
    }

    void DeviceHertbeatInfoDispatch()
    {
      if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        UpdateHeartbeatInfo();
      else
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => DeviceHertbeatInfoDispatch());
    }

    void DoDeviceHeartbeat(object sender, EventArgs e)
    {
      DeviceHertbeatInfoDispatch();
    }

    public bool DownloadKeyCommandEnabled { get { return (!hasLicenseBlocking && commDev.DeviceState != StateDeviceExsys.Unknown); } }

    public bool UploadLicCommandEnabled { get { return (!hasLicenseBlocking && commDev.DeviceState != StateDeviceExsys.Unknown); } }

    ReactiveCommand<Unit, Unit> downloadKeyCommand;
    public ReactiveCommand<Unit, Unit> DownloadKeyCommand =>
      downloadKeyCommand ?? (downloadKeyCommand = ReactiveCommand.Create(() =>
      {
        var keyStream = commDev.DownloadDeviceKey();
        // A null stream means there is nothing to save, and the command ends without a message.
        if (keyStream != null)
        {
          string fileDirectory = string.Empty;

          // Suggests the document's base name and uses the key-file filter. The callback validates
          // the chosen path before it is accepted.
          var saveFileName = dialogSrvc.SaveFile(fileDirectory, Path.GetFileNameWithoutExtension(document.FullName),
            string.Format(Strings.KeyFilesTemplate, Module.DEV_KEY_FILE_EXTENSION), (s) =>
            {
              // For an existing file, the user is asked whether to overwrite it. On Yes the file
              // is deleted first; if the delete fails, the error is shown and the path is
              // rejected. On No the path is rejected. A path is accepted when the callback returns
              // true.
              if (File.Exists(s))
              {
                if (dialogSrvc.ShowMessage(string.Format(Strings.FileExistsQuestion, s), ShowBoxButton.YesNo,
                  ShowBoxImage.Question) == ShowMessageResult.Yes)
                {
                  try { File.Delete(s); }
                  catch (Exception ex)
                  {
                    dialogSrvc.ShowMessage(ex.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return false;
                  }
                }
                else { return false; }
              }
              return true;
            });

          // An empty result is treated as a cancelled save and logged as a warning.
          if (string.IsNullOrEmpty(saveFileName))
          {
            commDev.LogService.Warning(this, Strings.KeyNotSaved);
            return;
          }

          // FileMode.Create creates the file, or truncates it if it exists.
          using (FileStream fileStream = new FileStream(saveFileName, FileMode.Create, FileAccess.Write))
          {
            // Rewinds so the copy starts at the first byte wherever the stream position was left.
            keyStream.Position = 0;
            try
            {
              keyStream.CopyTo(fileStream);
              fileStream.Close();
            }
            catch (Exception ex)
            {
              dialogSrvc.ShowMessage(ex.Message, ShowBoxButton.OK, ShowBoxImage.Error);
              commDev.LogService.Warning(this, Strings.KeyNotSaved);
              return;
            }

            // The success message is logged only after the copy completes without an exception.
            commDev.LogService.Info(this, string.Format(Strings.KeyWasSaved, saveFileName));
          }
        }
      }));


    ReactiveCommand<Unit, Unit> uploadLicCommand;

    public ReactiveCommand<Unit, Unit> UploadLicCommand =>
      uploadLicCommand ?? (uploadLicCommand = ReactiveCommand.Create(() =>
      {
        // An empty or null name means the dialog was cancelled, and nothing is uploaded.
        string fileName = dialogSrvc.GetFile(string.Empty, string.Format(Strings.LicFilesTemplate, Module.DEV_LIC_FILE_EXTENSION));
        if (!string.IsNullOrEmpty(fileName))
        {
          try
          {
            // The file stays open only while UploadLicense runs. Failures when opening or
            // uploading are shown in a message box.
            using (FileStream licenseStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
              commDev.UploadLicense(licenseStream);
          }
          catch (Exception ex)
          {
            dialogSrvc.ShowMessage(ex.Message, ShowBoxButton.OK, ShowBoxImage.Error);
          }
        }


      }));


    public string DeviceUniqID { get { return commDev.DeviceUniqID; } }


    /// <summary>
    /// Both license counts are strings taken directly from the communicator.
    /// </summary>
    public string RequiredLicCount { get { return commDev.LicenceReq; } }

    public string ActualLicCount { get { return commDev.LicenseAct; } }

  }
}
