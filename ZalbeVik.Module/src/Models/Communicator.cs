/*
 * Connects to a device over TCP through a protocol application object, tracks the connection
 * state, and polls the device with a heartbeat timer. Start opens the connection and leaves the
 * state Disconnected. Protocol notifications then arrive in OnAppProtocolLevelNotify, which sets
 * Connected or Disconnected and starts or stops the timer. While the device type is still empty,
 * each timer tick first reads device, project and license information and reconciles the trace
 * mode. Every tick then asks for the device state. Public operations run only while Connected,
 * push the next heartbeat back, send one request, log the outcome, and keep results in fields that
 * events announce.
 */
using IxmeDex.Core;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using IxmeDex.Translator;
using ZalbeVik.Module.Culture;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Owns a running timer and the protocol application, so an instance should be disposed to stop
    /// the heartbeat and release the connection.
    /// </summary>
    public class Communicator : IDisposable
    {
        /// <summary>
        /// Single protocol endpoint created in the constructor; every device request in this class
        /// goes through it, and Dispose releases it.
        /// </summary>
        private ExSysApplication commApp;

        /// <summary>
        /// Public mutable collection exposed as a field; nothing in this class adds to it.
        /// </summary>
        public ObservableCollection<string> MessageList = new ObservableCollection<string>();

        /// <summary> Network - TCP Port Default </summary>
        public ushort TCPPortDefault = 12000;
        /// <summary> Ping Timer </summary>
        private const int PING_TIMER = 5000;

        /// <summary>Communication Type</summary>
        private TypeCommExsys commExSys;
        /// <summary>Last Established Connection IP Address</summary>
        private string ipAddress;
        /// <summary>Last Established Connection TCP Port</summary>
        private ushort tcpPort;
        /// <summary>Connection Status</summary>
        private StateCommExsys commState;

        /// <summary> Timer for heartbeat information from the device </summary>
        private Timer hbTimer;

        //Device info
        private string deviceType = string.Empty;
        /// <summary>
        /// The device info strings are reset by Start and partly by a connection close, then filled
        /// from responses; an empty deviceType is the trigger DeviceTimerProc uses to request
        /// identification again.
        /// </summary>
        private string firmwareVersion = string.Empty;
        private string firmwareRelease = string.Empty;
        private string projectName = string.Empty;
        private string projectVersion = string.Empty;
        private string projectUniqueID = string.Empty;
        /// <summary>
        /// Desired trace mode, not necessarily the device's: SetTraceMode writes it,
        /// SetDeviceTraceMode sends it, and DeviceTimerProc overwrites it with the device's mode
        /// only while it is ManualMode.
        /// </summary>
        private TraceModeType traceModeType;
        /// <summary>
        /// Interval passed with TagMode and TimeMode; it is ignored for RealtimeMode and NoneMode.
        /// </summary>
        private uint traceInterval;
        private DateTime deviceTime;
        private StateDeviceExsys deviceState;
        private string deviceStateStr = string.Empty;
        private string licenseReq = string.Empty;
        private string licenseAct = string.Empty;
        private string deviceUniqID = string.Empty;

        /// <summary>
        /// Optional sink; every use goes through the null-conditional operator, so leaving it null
        /// silences logging without errors.
        /// </summary>
        public ILogService LogService { get; set; }

        /// <summary>
        /// Communicator class constructor 
        /// </summary>
        public Communicator()
        {
            // Starts as Simulator, a type Start does not accept, so CommExSys reads Simulator
            // until a Device connection is started.
            commExSys = TypeCommExsys.Simulator;
            // The handler receives every protocol-level notification (messages, responses and
            // connection open/close) and is the only place commState becomes Connected.
            commApp = new ExSysApplication(2000, new EventHandler(OnAppProtocolLevelNotify));
            
            // Created with infinite due time and period, so no tick runs until StartPingTimer is
            // called when a connection opens; the delegate ignores the timer's state argument.
            hbTimer = new Timer(delegate{ DeviceTimerProc(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Communication Exsys Type
        /// </summary>
        public TypeCommExsys CommExSys
        {
            get { return commExSys; }
        }

        /// <summary>
        /// Last Established Connection IP Address
        /// </summary>
        public string IPAdress
        {
            get { return ipAddress; }
        }

        /// <summary>
        /// Last Established Connection TCP Port
        /// </summary>
        public ushort TCPPort
        {
            get { return tcpPort; }
        }

        /// <summary>
        /// Connection Status
        /// </summary>
        public StateCommExsys CommState
        {
            get { return commState; }
        }

        /// <summary>
        /// Binding a listener to port 0 on loopback makes the operating system pick an unused port,
        /// which is read back from the local endpoint. The listener is stopped before returning, so
        /// the port is not held for the caller.
        /// </summary>
        public static int FreeTcpPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// True for every mode except NoneMode, including ManualMode.
        /// </summary>
        public bool TraceMode { get { return traceModeType != TraceModeType.NoneMode; } }
        /// <summary>
        /// Only changes what is stored and, when Connected, sends it at once through
        /// SetDeviceTraceMode; the method returns nothing, and failures show up only in the log.
        /// </summary>
        public void SetTraceMode(TraceModeType traceModeType, uint traceInterval = 0)
        {
            // What is kept depends on the connection state. When Connected, the mode and interval
            // are stored and sent at once. When Disconnected, both are stored, to be sent on
            // reconnect. When Unactive, only NoneMode is accepted and any other mode
            // is silently ignored.
            switch (commState)
            {
                case StateCommExsys.Connected:
                    this.traceModeType = traceModeType;
                    this.traceInterval = traceInterval;
                    SetDeviceTraceMode();
                    break;
                case StateCommExsys.Disconnected:
                    this.traceModeType = traceModeType;
                    this.traceInterval = traceInterval;
                    break;
                case StateCommExsys.Unactive:
                    switch(traceModeType)
                    {
                        case TraceModeType.NoneMode:
                            this.traceModeType = traceModeType;
                            break;
                    }
                    break;
            }

        }

        /// <summary>
        /// Maps the stored mode to one device request. ManualMode and any other value have no case,
        /// so nothing is sent for them. Each target checks the connection again, so calling this
        /// while not Connected sends nothing.
        /// </summary>
        private void SetDeviceTraceMode()
        {
            switch (traceModeType)
            {
                case TraceModeType.RealtimeMode:
                    SetTraceRealtime();
                    break;

                case TraceModeType.TagMode:
                    SetTraceByTag(traceInterval);
                    break;

                case TraceModeType.TimeMode:
                    SetTraceByTime(traceInterval);
                    break;

                case TraceModeType.NoneMode:
                    SetTraceOff();
                    break;
            }
        }

        /// <summary>
        /// Same pattern as the other trace setters: return if not Connected, push the heartbeat
        /// back, send a synchronous request, and treat only a CompleteOperation reply as success;
        /// any other reply is logged as an error using its text.
        /// </summary>
        private void SetTraceRealtime()
        {
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            ResponseObject response = commApp.TraceRealtimeOnSync();
            if (response is CompleteOperation)
            {
                LogService?.Info(this, Strings.TraceRealtimeOn, null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.TraceOnError, response.ToString()), null);
            }
        }

        /// <summary>
        /// The interval sent is the traceInterval field, which is also the value SetDeviceTraceMode
        /// passes in, so both are the same when called from there.
        /// </summary>
        private void SetTraceByTag(uint timeInterval)
        {
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            ResponseObject response = commApp.TraceByTagOnSync(traceInterval);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, Strings.TraceByTagOn, null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.TraceOnError, response.ToString()), null);
            }
        }

        /// <summary>
        /// Sends its timeInterval argument with the time-based trace request; a reply other than
        /// CompleteOperation is logged as an error.
        /// </summary>
        private void SetTraceByTime(uint timeInterval)
        {
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            ResponseObject response = commApp.TraceByTimeOnSync(timeInterval);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, Strings.TraceByTimeOn, null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.TraceOnError, response.ToString()), null);
            }
        }

        /// <summary>
        /// Turns tracing off on the device; failure is logged with the separate trace-off error
        /// text.
        /// </summary>
        private void SetTraceOff()
        {
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            ResponseObject response = commApp.TraceOffSync();
            if (response is CompleteOperation)
            {
                LogService?.Info(this, Strings.TraceOff, null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.TraceOffError, response.ToString()), null);
            }
        }


        /// <summary>
        /// Event Communication Occurs
        /// </summary>
        public event EventHandler<CommunicatorEventArgs> OnCommunicatorEvent;

        /// <summary>
        /// Response received Event
        /// </summary>
        public event EventHandler<ResponseEventArgs> OnResponse;

        /// <summary>
        /// Device Identification Received Event
        /// </summary>
        public event EventHandler OnDeviceInfo;

        /// <summary>
        /// Device License Identification Received Event
        /// </summary>
        public event EventHandler OnLicenseInfo;

        /// <summary>
        /// Raised after every heartbeat reply that GetDeviceStatePingSync accepts, with null event
        /// arguments.
        /// </summary>
        public event EventHandler OnDeviceHeartbeat;

        /// <summary>
        /// Event Project has been successfully applied
        /// </summary>
        public event EventHandler OnProjectApply;

        /// <summary>
        /// Clear the last connection 
        /// </summary>
        public void ClearLastAddress()
        {
            // Only forgets the stored address and resets the port to TCPPortDefault; an open
            // connection and the current commState stay as they are.
            this.ipAddress = string.Empty;
            this.tcpPort = TCPPortDefault;
        }


        /// <summary> Send the Event Block Selected from Scheme</summary>
        public event EventHandler<SelectedCommDevShapeEventArgs> OnSelectedCommDevShape;
        /// <summary>
        /// Relays the shape to subscribers; no device request is made and commState is not checked.
        /// </summary>
        public void SelectSimpleShape(Drawio.Shape shape)
        {
            OnSelectedCommDevShape?.Invoke(this, new SelectedCommDevShapeEventArgs(shape));
        }


        /// <summary> CAN the debugger be activated </summary>
        public bool IsActiveDebug { get; private set; } = false;
        /// <summary> Event (Debugger allowed)</summary>
        public event EventHandler<DebugerStateEventArgs> OnDebugerState;
        /// <summary> Allowed / Debugger Not Allowed changed </summary>
        public void ChangeDebugerState(bool isActive)
        {
            // The property is set before the event is raised, so handlers reading IsActiveDebug
            // see the new value.
            IsActiveDebug = isActive;
            OnDebugerState?.Invoke(this, new DebugerStateEventArgs(isActive));
        }

        /// <summary>
        /// Seconds since 1970 converted to date and time
        /// </summary>
        private DateTime Second1970ToDateTime(int second)
        {
            // Counts seconds forward from midnight 1 January 1970. For example, 86400 gives 2
            // January 1970 00:00 and a negative value gives an earlier date. The result has
            // DateTimeKind.Unspecified.
            DateTime dataTime = new DateTime(1970, 1, 1);
            dataTime = dataTime.Add(new TimeSpan(0, 0, second));
            return dataTime;
        }

        //General Communications
        #region General Communications

        /// <summary>
        /// Start Communication
        /// </summary>
        /// <returns>True - if started / False</returns>
        public bool Start(TypeCommExsys commExSys, string ipAddress, string tcpPort)
        {
            // Only TypeCommExsys.Device is handled; any other type logs an error and returns false
            // with no state changed. For Device, the type and address are stored before the port
            // is parsed, so a failed call still leaves them updated. ushort.Parse rejects
            // non-numeric text and values above 65535, so "70000" logs a port error and returns
            // false.
            switch (commExSys)
            {
                case TypeCommExsys.Device:
                    this.commExSys = commExSys;
                    this.ipAddress = ipAddress;
                    try
                    {
                        this.tcpPort = ushort.Parse(tcpPort);
                    }
                    catch (Exception e)
                    {
                        LogService?.Error(this, String.Format(Strings.CommunicationPortError, e.Message), null);
                        return false;
                    }

                    try
                    {
                        // An exception while connecting is logged and reported as false; the state
                        // fields below are then left untouched.
                        commApp.ConnectByAddess(this.ipAddress, this.tcpPort);
                    }
                    catch (Exception e)
                    {
                        LogService?.Error(this, String.Format(Strings.CommunicationInitError, e.Message), null);
                        return false;
                    }

                    // new DateTime() is DateTime.MinValue and marks that no device time has been
                    // received yet.
                    deviceTime = new DateTime();
                    // The state is Disconnected, not Connected, after a successful call: it
                    // becomes Connected only when the protocol reports an open connection to
                    // OnAppProtocolLevelNotify.
                    this.commState = StateCommExsys.Disconnected;
                    deviceStateStr = string.Empty;
                    deviceState = StateDeviceExsys.Unknown;

                    //Device info
                    deviceType = string.Empty;
                    // Clearing these, together with deviceType, makes the first timer tick after
                    // the connection opens request identification again.
                    firmwareVersion = string.Empty;
                    firmwareRelease = string.Empty;
                    projectName = string.Empty;
                    projectVersion = string.Empty;
                    projectUniqueID = string.Empty;
                    licenseReq = string.Empty;
                    licenseAct = string.Empty;
                    deviceUniqID = string.Empty;

                    // Subscribers receive Activate once the connection attempt has been started,
                    // before it is known to be open.
                    OnCommunicatorEvent?.Invoke(this, new CommunicatorEventArgs(this, EventCommExsys.Activate));
                    break;

                default:
                    LogService?.Error(this, Strings.CommunicationTypeError, null);
                    return false;
            }


            return true;
        }

        /// <summary>
        /// Stop Communication
        /// </summary>
        public void Stop()
        {
            // Unactive is set after Disconnect returns, so it overrides any Disconnected state a
            // close notification may set during the call; SetTraceMode then accepts only NoneMode.
            commApp.Disconnect();

            commState = StateCommExsys.Unactive;
            OnCommunicatorEvent?.Invoke(this, new CommunicatorEventArgs(this, EventCommExsys.Deactivate));
        }

        #endregion


        /// <summary>
        /// The three type checks are independent rather than else-if, so each matching branch runs.
        /// Plain messages go to the log at Info level, protocol responses are forwarded unchanged
        /// through OnResponse, and connection events switch the state and the heartbeat.
        /// </summary>
        private void OnAppProtocolLevelNotify(object sender, EventArgs e)
        {
            if (e is MessageEventArgs)
            {
                LogService?.Info(this, (e as MessageEventArgs).Message, null);
            }

            if (e is ResponseEventArgs)
            {
                OnResponse?.Invoke(this, e as ResponseEventArgs);
            }

            if (e is ConnectionEventArgs)
            {
                if ((e as ConnectionEventArgs).IsOpen)
                {
                    // The state becomes Connected before Connecting is raised and before the timer
                    // starts, so handlers and the first tick already pass the Connected checks.
                    // StartPingTimer uses a due time of zero, so the first tick runs right away
                    // and, with deviceType empty, reads the device information.
                    commState = StateCommExsys.Connected;
                    OnCommunicatorEvent?.Invoke(this, new CommunicatorEventArgs(this, EventCommExsys.Connecting));
                    StartPingTimer();
                }
                else
                {
                    // The timer is stopped before the fields are cleared. Only the device type and
                    // firmware strings are emptied here; project, license and device-time values
                    // keep their last readings until the next connection refreshes them.
                    StopPingTimer();
                    deviceType = string.Empty;
                    firmwareVersion = string.Empty;
                    firmwareRelease = string.Empty;

                    commState = StateCommExsys.Disconnected;
                    // DeviceStateStr now holds the no-connection text instead of a
                    // heartbeat-derived description.
                    deviceStateStr = Strings.DeviceStateNoConnect;
                    deviceState = StateDeviceExsys.Unknown;

                    OnCommunicatorEvent?.Invoke(this, new CommunicatorEventArgs(this, EventCommExsys.Disconnecting));
                }
            }

        }

        //Device info
        #region Device info

        /// <summary>
        /// Connected Device Type
        /// </summary>
        public string DeviceType { get { return deviceType; } }

        /// <summary>
        /// Connected Firmware Device Version
        /// </summary>
        public string FirmwareVersion { get { return firmwareVersion; } }

        /// <summary>
        /// Connected Firmware Device Release
        /// </summary>
        public string FirmwareRelease
        {
            get { return firmwareRelease; }
        }

        /// <summary>
        /// Device Project Name
        /// </summary>
        public string ProjectName
        {
            get { return projectName; }
        }

        /// <summary>
        /// Device Project Version
        /// </summary>
        public string ProjectVersion
        {
            get { return projectVersion; }
        }

        /// <summary>
        /// Device Project Unique ID
        /// </summary>
        public string ProjectUniqueID
        {
            get { return projectUniqueID; }
        }

        /// <summary>
        /// Connected Device Start Local Time
        /// </summary>
        public DateTime DeviceTime { get { return deviceTime; } }

        /// <summary>
        /// Connected Device State
        /// </summary>
        public StateDeviceExsys DeviceState
        {
            get { return deviceState; }
        }

        /// <summary>
        /// Device Status Description
        /// </summary>
        public string DeviceStateStr
        {
            get { return deviceStateStr; }
        }

        /// <summary>
        /// All registered system objects are
        /// </summary>
        public string LicenceReq
        {
            // Filled by GetLicenseInfoSync from the Required value of the license reply; empty
            // until then or after a failed request.
            get { return licenseReq; }
        }

        /// <summary>
        /// Number of registered controllers (blocks)
        /// </summary>
        public string LicenseAct
        {
            get { return licenseAct; }
        }

        /// <summary>
        /// Controller Key
        /// </summary>
        public string DeviceUniqID
        {
            // Text built by GetLicenseInfoSync from the first 20 bytes of the license reply, in
            // hyphen-separated groups of four hex digits.
            get { return deviceUniqID; }
        }


        #endregion

        /// <summary>
        /// Heartbeat activated
        /// </summary>
        private void ResetPingTimer()
        {
            // Keeps the 5000 ms period but moves the next tick 5000 ms into the future. Every
            // request method calls this first, so while requests arrive more often than every 5 s
            // the heartbeat does not fire.
            hbTimer.Change(PING_TIMER, PING_TIMER);
        }

        /// <summary>
        /// Start Heartbeat
        /// </summary>
        private void StartPingTimer()
        {
            // A due time of zero runs the first tick immediately instead of after one period.
            hbTimer.Change(0, PING_TIMER);
        }

        /// <summary>
        /// Stop Heartbeat
        /// </summary>
        private void StopPingTimer()
        {
            // Infinite due time and period disable further ticks without disposing the timer, so
            // StartPingTimer can restart it.
            hbTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Request Device and Project Information Synchronously
        /// </summary>
        private void GetDeviceInfoSync()
        {
            // Sends two requests in sequence, device info then project info, and the second runs
            // even if the first fails. Each failure empties its own fields and logs the reply text
            // at Info level. An empty deviceType after a failure makes the next tick call this
            // again. OnDeviceInfo is raised with null arguments whether or not the requests
            // succeeded.
            LogService?.Info(this, Strings.RequestDeviceInfo, null);
            ResponseObject response = commApp.GetDeviceInfoSync();
            if (response is IxmeDex.Translator.DeviceInfo)
            {
                IxmeDex.Translator.DeviceInfo device_info = response as IxmeDex.Translator.DeviceInfo;
                deviceType = device_info.DeviceType;
                firmwareVersion = device_info.FirmwareVersionStr;
                firmwareRelease = device_info.FirmwareReleaseStr;
            }
            else
            {
                deviceType = string.Empty;
                firmwareVersion = string.Empty;
                firmwareRelease = string.Empty;
                LogService?.Info(this, response.ToString(), null);
            }

            LogService?.Info(this, Strings.RequestProjectInfo, null);
            response = commApp.GetProjectInfoSync();
            if (response is ProjectInfo)
            {
                ProjectInfo project_info = response as ProjectInfo;
                projectName = project_info.ProjectName;
                // Version and unique ID are stored as their ToString text, so these properties are
                // strings rather than the reply's own types.
                projectVersion = project_info.VersionId.ToString();
                projectUniqueID = project_info.UniqueId.ToString();
            }
            else
            {
                projectName = string.Empty;
                projectVersion = string.Empty;
                projectUniqueID = string.Empty;
                LogService?.Info(this, response.ToString(), null);
            }

            OnDeviceInfo?.Invoke(this, null);
            // Called from inside a tick as well, which moves the following tick a full period past
            // the end of this request.
            ResetPingTimer();
        }

        /// <summary>
        /// Request Device License Synchronously
        /// </summary>
        private void GetLicenseInfoSync()
        {
            // On success, both counts are stored as text and the unique ID is rebuilt from
            // scratch; on any other reply all three fields are emptied and the reply text is
            // logged. OnLicenseInfo is raised with null arguments in both cases.
            LogService?.Info(this, Strings.RequestLicenseInfo, null);
            ResponseObject response = commApp.GetLicenseInfoSync();
            if (response is IxmeDex.Translator.LicenseInfo)
            {
                IxmeDex.Translator.LicenseInfo license_info = response as IxmeDex.Translator.LicenseInfo;
                licenseReq = license_info.Required.ToString();
                licenseAct = license_info.Actual.ToString();
                deviceUniqID = string.Empty;
                // Walks bytes 0 to 19 in pairs, turning each byte into two uppercase hex digits.
                // For example, bytes 0x1A, 0x2B, 0x3C and 0x4D start the text as "1A2B-3C4D", and
                // the full result has ten four-digit groups. DeviceUniq must therefore hold at
                // least 20 entries.
                for (int i = 0; i < 20; i += 2)
                {
                    var idHex = string.Empty;
                    // deviceUniqID was emptied before the loop, so a hyphen goes before every
                    // group except the first.
                    if (!string.IsNullOrEmpty(deviceUniqID))
                        deviceUniqID += "-";
                    for (int ii = i; ii < i + 2; ii++)
                        idHex += $"{license_info.DeviceUniq[ii]:X2}";
                    deviceUniqID += idHex;
                }
            }
            else
            {
                licenseReq = string.Empty;
                licenseAct = string.Empty;
                deviceUniqID = string.Empty;
                LogService?.Info(this, response.ToString(), null);
            }

            OnLicenseInfo?.Invoke(this, null);
            ResetPingTimer();
        }


        /// <summary>
        /// Request Device and Project Information Asynchronously
        /// </summary>
        private async void GetDeviceInfoAsync()
        {

            // Does the same work as GetDeviceInfoSync but awaits each request. As an async void
            // method, its exceptions cannot be caught by a caller, and the fields change only
            // after each await completes.
            LogService?.Info(this, Strings.RequestDeviceInfo, null);

            ResponseObject response = await commApp.GetDeviceInfoAsync();
            if (response is IxmeDex.Translator.DeviceInfo)
            {
                IxmeDex.Translator.DeviceInfo device_info = response as IxmeDex.Translator.DeviceInfo;
                deviceType = device_info.DeviceType;
                firmwareVersion = device_info.FirmwareVersionStr;
                firmwareRelease = device_info.FirmwareReleaseStr;
            }
            else
            {
                deviceType = string.Empty;
                firmwareVersion = string.Empty;
                firmwareRelease = string.Empty;

                LogService?.Info(this, response.ToString(), null);
            }


            LogService?.Info(this, Strings.RequestProjectInfo, null);

            response = await commApp.GetProjectInfoAsync();
            if (response is ProjectInfo)
            {
                ProjectInfo project_info = response as ProjectInfo;
                projectName = project_info.ProjectName;
                projectVersion = project_info.VersionId.ToString();
                projectUniqueID = project_info.UniqueId.ToString();
            }
            else
            {
                projectName = string.Empty;
                projectVersion = string.Empty;
                projectUniqueID = string.Empty;

                LogService?.Info(this, response.ToString(), null);
            }

            OnDeviceInfo?.Invoke(this, null);
            ResetPingTimer();
        }

        /// <summary>
        /// Demand the current controller trace mode synchronously
        /// </summary>
        /// <param name="givenTraceMode">Current Trace Mode</param>
        /// <returns>True - if successful</returns>
        private bool GetTraceModeSync(out TraceModeType givenTraceMode)
        {
            // Reports the device's current trace mode through the out parameter. It yields false
            // with NoneMode when not Connected or when the reply is not a TraceModeInfo, and it
            // does not move the heartbeat.
            if (commState != StateCommExsys.Connected)
            {
                givenTraceMode = TraceModeType.NoneMode;
                return false;
            }

            ResponseObject response = commApp.TraceModeInfoSync();
            if (response is TraceModeInfo)
            {
                TraceModeInfo modeInfo = response as TraceModeInfo;
                givenTraceMode = modeInfo.TraceMode;
                return true;
            }

            givenTraceMode = TraceModeType.NoneMode;
            return false;
        }

        /// <summary>
        /// Controller Ping Procedure
        /// </summary>
        private void DeviceTimerProc()
        {
            //Request device identification information 
            if (deviceType.Equals(string.Empty))
            {
                // Runs on a thread-pool thread for each timer tick. Identification, license and
                // trace-mode checks run only while deviceType is empty, which happens after Start,
                // after a connection close, or after a failed device-info request. The
                // device-state request after this block runs on every tick.
                GetDeviceInfoSync();
                GetLicenseInfoSync();
                TraceModeType givenTraceMode;
                // Nothing changes when the mode cannot be read or already matches what is stored.
                if (GetTraceModeSync(out givenTraceMode)  && givenTraceMode != traceModeType)
                {
                    // In ManualMode the device's mode is adopted, so the stored mode leaves
                    // ManualMode. In any other mode the stored mode is sent again. For example, if
                    // TimeMode is stored and the device reports NoneMode, a time-based trace
                    // request with traceInterval is sent.
                    if(traceModeType == TraceModeType.ManualMode)
                    {
                        traceModeType = givenTraceMode;
                    }
                    else
                    {
                        SetDeviceTraceMode();
                    }
                }
            }

            //Heartbeat request      
            GetDeviceStatePingSync();
        }

        /// <summary>
        /// Request Device Status Synchronously
        /// </summary>
        private void GetDeviceStatePingSync()
        {
            // Replies other than HeartbeatInfo are dropped without logging, so the time and state
            // fields keep their previous values and no heartbeat event is raised. The device time
            // is the reply's Second value cast to int and counted from 1970.
            ResponseObject response = commApp.GetDeviceStateSync();
            if (response is IxmeDex.Translator.HeartbeatInfo)
            {
                // The numeric state is mapped as follows: 1 Tuning, 2 Job, 3 WaitRestart, 4
                // WaitApply, 5 WaitLicense and 6 LimitedJob. Any other value gives Unknown, so new
                // codes from a device show as Unknown rather than failing.
                IxmeDex.Translator.HeartbeatInfo device_heartbeat_info = response as IxmeDex.Translator.HeartbeatInfo;

                //Processing device time
                deviceTime = Second1970ToDateTime((int)device_heartbeat_info.Second);

                //Processing device state
                if (device_heartbeat_info.DeviceState == 2)
                {
                    deviceState = StateDeviceExsys.Job;
                    deviceStateStr = Strings.DeviceStateJob;
                }
                else if (device_heartbeat_info.DeviceState == 1)
                {
                    deviceState = StateDeviceExsys.Tuning;
                    deviceStateStr = Strings.DeviceStateTuning;
                }
                else if (device_heartbeat_info.DeviceState == 3)
                {
                    deviceState = StateDeviceExsys.WaitRestart;
                    deviceStateStr = Strings.DeviceStateWaitRestart;
                }
                else if (device_heartbeat_info.DeviceState == 4)
                {
                    deviceState = StateDeviceExsys.WaitApply;
                    // Only the WaitApply text carries a value: the reply's CanceledTime is
                    // inserted into the format string.
                    deviceStateStr = String.Format(Strings.DeviceStateWaitCommit, device_heartbeat_info.CanceledTime);
                }
                else if (device_heartbeat_info.DeviceState == 5)
                {
                    deviceState = StateDeviceExsys.WaitLicense;
                    deviceStateStr = Strings.DeviceStateWaitLicense;
                }
                else if (device_heartbeat_info.DeviceState == 6)
                {
                    deviceState = StateDeviceExsys.LimitedJob;
                    deviceStateStr = Strings.DeviceStateLimitedJob;
                }
                else
                {
                    deviceState = StateDeviceExsys.Unknown;
                    deviceStateStr = Strings.DeviceStateUnknown;
                }

                // Raised only after a valid reply, with time and state already updated, so
                // handlers read consistent values.
                OnDeviceHeartbeat?.Invoke(this, null);
            }

        }

        /// <summary>
        /// Request Device Status Asynchronously
        /// </summary>
        private async void GetDeviceStatePingAsync()
        {
            // Applies the same time and state mapping as GetDeviceStatePingSync after awaiting the
            // reply, but raises no OnDeviceHeartbeat event.
            ResponseObject response = await commApp.GetDeviceStateAsync();
            if (response is IxmeDex.Translator.HeartbeatInfo)
            {
                IxmeDex.Translator.HeartbeatInfo device_heartbeat_info = response as IxmeDex.Translator.HeartbeatInfo;

                //Processing device time
                deviceTime = Second1970ToDateTime((int)device_heartbeat_info.Second);

                //Processing device state
                if (device_heartbeat_info.DeviceState == 2)
                {
                    deviceState = StateDeviceExsys.Job;
                    deviceStateStr = Strings.DeviceStateJob;
                }
                else if (device_heartbeat_info.DeviceState == 1)
                {
                    deviceState = StateDeviceExsys.Tuning;
                    deviceStateStr = Strings.DeviceStateTuning;
                }
                else if (device_heartbeat_info.DeviceState == 3)
                {
                    deviceState = StateDeviceExsys.WaitRestart;
                    deviceStateStr = Strings.DeviceStateWaitRestart;
                }
                else if (device_heartbeat_info.DeviceState == 4)
                {
                    deviceState = StateDeviceExsys.WaitApply;
                    deviceStateStr = String.Format(Strings.DeviceStateWaitCommit, device_heartbeat_info.CanceledTime);
                }
                else if (device_heartbeat_info.DeviceState == 5)
                {
                    deviceState = StateDeviceExsys.WaitLicense;
                    deviceStateStr = Strings.DeviceStateWaitLicense;
                }
                else if (device_heartbeat_info.DeviceState == 6)
                {
                    deviceState = StateDeviceExsys.LimitedJob;
                    deviceStateStr = Strings.DeviceStateLimitedJob;
                }
                else
                {
                    deviceState = StateDeviceExsys.Unknown;
                    deviceStateStr = Strings.DeviceStateUnknown;
                }
            }
        }

        /// <summary>
        /// Request Device Restart Asynchronously
        /// </summary>
        public async void ShutdownDevice()
        {
            // Sends a device restart request and logs whatever reply comes back, with no success
            // check. As async void, the caller cannot wait for the result.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            LogService?.Info(this, Strings.RequestDeviceRestart, null);
            var response = await commApp.DeviceRestartAsync();
            LogService?.Info(this, response.ToString(), null);
        }


        /// <summary>
        /// Request to Apply the Device Project Asynchronously
        /// </summary>
        public async void ApplyDeviceProject()
        {
            // Sends the commit control command. Only a CompleteOperation reply raises
            // OnProjectApply and then reads the device state at once, so DeviceState reflects the
            // apply without waiting for the next tick.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            LogService?.Info(this, Strings.RequestProjectApply, null);
            var response = await commApp.ConfigCtrlCmdAsync((byte)CTRL_CMD_TP.CTRL_COMMIT);
            LogService?.Info(this, response.ToString(), null);
            if (response is CompleteOperation)
            {
                OnProjectApply?.Invoke(this, null);
                GetDeviceStatePingSync();
            }
        }

        /// <summary>
        /// Request to Undo Device Project Asynchronously
        /// </summary>
        public async void UndoDeviceProject()
        {
            // Sends the rollback control command and logs the reply text; nothing else happens
            // unless the reply is CompleteOperation.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            LogService?.Info(this, Strings.RequestProjectUndo, null);
            var response = await commApp.ConfigCtrlCmdAsync((byte)CTRL_CMD_TP.CTRL_ROLLBACK);
            LogService?.Info(this, response.ToString(), null);
            if (response is CompleteOperation)
            {
                // The device is back on its previous project: its info and state are read again.
                GetDeviceInfoSync();
                GetDeviceStatePingSync();
            }
        }


        /// <summary>
        /// Upload the project to the device synchronously
        /// </summary>
        /// <param name="project_doc">Project</param>
        public void UploadProject(Document project_doc)
        {
            // Runs synchronously on the calling thread and does nothing unless Connected.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            LogService?.Info(this, Strings.RequestProjectUploadBegin, null);

            // The project's unique ID, version, file name (without directory) and data are packed
            // into one binary stream.
            Stream project_stream = IxmeDex.Translator.ExSysStruct.ProjectConfiguration.BinSerialize(project_doc.UniqueId, project_doc.VersionId, Path.GetFileName(project_doc.FullName), project_doc.Data);
            // Serialization leaves the stream positioned at its end, so it is rewound; otherwise
            // the upload would read no bytes.
            project_stream.Position = 0;
            var response = commApp.UploadFileSync((ushort)FILE_TYPE.PRJ_1, project_stream);
            LogService?.Info(this, response.ToString(), null);
            if (response is CompleteOperation)
            {
                // After a successful upload the project info and device state are read at once,
                // without waiting up to 5 s for the next tick.
                GetDeviceInfoSync();
                GetDeviceStatePingSync();
                // Success_Load is raised only on a CompleteOperation reply, after the device info
                // and state have been refreshed.
                OnCommunicatorEvent?.Invoke(this, new CommunicatorEventArgs(this, EventCommExsys.Success_Load));
            }
        }

        /// <summary>
        /// Upload the license synchronously
        /// </summary>
        /// <param name="license">License</param>
        public void UploadLicense(Stream license)
        {
            // The stream is rewound before upload, so it must support seeking. On success the
            // license information is read again and announced through OnLicenseInfo.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            LogService?.Info(this, Strings.RequestLicenseUploadBegin, null);

            license.Position = 0;
            var response = commApp.UploadFileSync((ushort)FILE_TYPE.LIC_6, license);
            LogService?.Info(this, response.ToString(), null);
            if (response is CompleteOperation)
            {
                GetLicenseInfoSync();
            }
        }

        /// <summary>
        /// Download the device key synchronously
        /// </summary>
        /// <returns>Device Key</returns>
        public Stream DownloadDeviceKey()
        {
            // Returns null both when not Connected and when the reply is not a FileResponse; only
            // the second case is logged.
            if (commState != StateCommExsys.Connected)
                return null;

            ResetPingTimer();

            LogService?.Info(this, Strings.RequestDevKeyDownloadBegin, null);
            var response = commApp.DownloadFileSync((ushort)FILE_TYPE.DEV_KEY_5);
            if (!(response is FileResponse))
            {
                LogService?.Error(this, String.Format(Strings.RequestFileError, response.ToString()), null);
                return null;
            }
            // The stream returned is the reply's own Data object.
            return (response as FileResponse).Data;
        }

        /// <summary>
        /// Request the device link value synchronously
        /// </summary>
        /// <param name="param_full_id">Parameter full ID (1;2;3) (blockID;blockParamNumber;subscriberBlockId)</param>
        /// <returns>Link value</returns>
        public ProcessValue GetParameterValue(ushort tag_id, byte param_num, string param_full_id)
        {
            // tag_id and param_num address the value on the device; param_full_id is used only in
            // the error message. Null means either not Connected or a failed request.
            if (commState != StateCommExsys.Connected)
                return null;

            ResetPingTimer();

            var response = commApp.GetParameterSync(tag_id, param_num);
            if (!(response is TagParameterInfo))
            {
                LogService?.Error(this, String.Format(Strings.RequestGetParamError, param_full_id, response.ToString()), null);
                return null;
            }

            return (response as TagParameterInfo).ParamValue;
        }

        /// <summary>
        /// Request the device connection value synchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        /// <returns>Connection Value</returns>
        public PrepConValue GetPrepConValue(ushort link_id)
        {
            // Copies the two fields of a LinkPrepInfo reply into a new PrepConValue; any other
            // reply is logged with the link ID and null is returned.
            if (commState != StateCommExsys.Connected)
                return null;

            ResetPingTimer();

            var response = commApp.GetPrepConnectionSync(link_id);
            if (!(response is LinkPrepInfo))
            {
                LogService?.Error(this, String.Format(Strings.RequestGetPrepConError, link_id, response.ToString()), null);
                return null;
            }

            return new PrepConValue()
            {
                PrepFlags = (response as LinkPrepInfo).PrepFlags,
                QualityMask = (response as LinkPrepInfo).QualityMask
            };
        }

        /// <summary>
        /// Request to write a link value to the device synchronously
        /// </summary>
        /// <param name="param_full_id">Parameter full ID (1;2;3) (blockID;blockParamNumber;subscriberBlockId)</param>
        /// <param name="dataValue">New value</param>
        public void SetParameterValue(ushort tag_id, byte param_num, DataValue dataValue, string param_full_id)
        {
            // Nothing is returned; success or failure appears only in the log, with the new value
            // formatted by Convert.ToString.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            var response = commApp.SetParameterSync(tag_id, param_num, dataValue);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestSetParam, param_full_id, System.Convert.ToString(dataValue)), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestSetParamError, param_full_id, response.ToString()), null);
            }
        }

        /// <summary>
        /// Request to write a connection value to the device synchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        /// <param name="prep_flags">Status usage flags</param>
        /// <param name="quality_mask">Communication Quality Status Mask</param>
        public void SetPrepConValue(ushort link_id, byte prep_flags, ushort quality_mask)
        {
            // Writes the flags and mask for one link and logs all three values on success; any
            // other reply is logged as an error.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            var response = commApp.SetPrepConnectionSync(link_id, prep_flags, quality_mask);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestSetPrepCon, link_id, prep_flags, quality_mask), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestSetPrepConError, link_id, response.ToString()), null);
            }
        }

        /// <summary>
        /// Request the device link value asynchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        /// <returns>Link value</returns>
        public async Task<ForcedValue> GetForceConValueAsync(ushort link_id)
        {
            // Awaitable version of GetForceConValueSync. Null means not Connected or a reply that
            // is not LinkForcedInfo; otherwise the value and the set flag are copied into a new
            // ForcedValue.
            if (commState != StateCommExsys.Connected)
                return null;

            ResetPingTimer();

            var response = await commApp.GetForcedConAsync(link_id);
            if (!(response is LinkForcedInfo))
            {
                LogService?.Error(this, String.Format(Strings.RequestGetForcedConError, link_id, response.ToString()), null);
                return null;
            }

            return new ForcedValue()
            {
                DeviceValue = (response as LinkForcedInfo).ParamValue,
                SetForcedFlag = (response as LinkForcedInfo).SetFlag,
            };
        }

        /// <summary>
        /// Request the device link value synchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        /// <returns>value of the force</returns>
        public ForcedValue GetForceConValueSync(ushort link_id)
        {
            // Blocks until the device replies; results match GetForceConValueAsync.
            if (commState != StateCommExsys.Connected)
                return null;

            ResetPingTimer();

            var response = commApp.GetForcedConSync(link_id);
            if (!(response is LinkForcedInfo))
            {
                LogService?.Error(this, String.Format(Strings.RequestGetForcedConError, link_id, response.ToString()), null);
                return null;
            }

            return new ForcedValue()
            {
                DeviceValue = (response as LinkForcedInfo).ParamValue,
                SetForcedFlag = (response as LinkForcedInfo).SetFlag,
            };
        }

        /// <summary>
        /// Request to write a link value to the device asynchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        /// <param name="paramValue">new value</param>
        public async void SetForceConValueAsync(ushort link_id, ProcessValue paramValue)
        {
            // Async void, so the caller cannot await completion; the outcome is only logged.
            // paramValue.ToString is called for the success message.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            ResponseObject response = await commApp.SetForcedConAsync(link_id, paramValue);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestSetForcedCon, link_id, paramValue.ToString()), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestSetForcedConError, link_id, response.ToString()), null);
            }
        }

        /// <summary>
        /// Request to write a link value to the device synchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        /// <param name="paramValue">new value</param>
        public void SetForceConValueSync(ushort link_id, ProcessValue paramValue)
        {
            // Same request as SetForceConValueAsync but blocks until the reply, so the result is
            // logged before this returns.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            ResponseObject response = commApp.SetForcedConSync(link_id, paramValue);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestSetForcedCon, link_id, paramValue.ToString()), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestSetForcedConError, link_id, response.ToString()), null);
            }
        }

        /// <summary>
        /// Request to reset the device link value asynchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        public async void ResetForceConValueAsync(ushort link_id)
        {
            // Clears the forced value of one link; success and failure are only logged.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            var response = await commApp.ResetForcedConAsync(link_id);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestResetForcedCon, link_id), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestResetForcedConError, link_id, response.ToString()), null);
            }
        }

        /// <summary>
        /// Request to reset the device link value synchronously
        /// </summary>
        /// <param name="link_id">Link ID</param>
        public void ResetForceConValueSync(ushort link_id)
        {
            // Blocking form of ResetForceConValueAsync with the same logging.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            var response = commApp.ResetForcedConSync(link_id);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestResetForcedCon, link_id), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestResetForcedConError, link_id, response.ToString()), null);
            }
        }

        /// <summary>
        /// Set the Go to next block asynchronously
        /// </summary>
        public async void SetNextStepTraceAsync()
        {
            // Asks the device to advance the trace by one step; the outcome is only logged.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            var response = await commApp.TraceNextStepAsync();
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestGoNextStep), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestGoNextStepError, response.ToString()), null);
            }
        }



        /// <summary>
        /// Returns the tag ID the device reports as paused. Zero is returned when not Connected or
        /// when the reply is not a TracePausedInfo, so a device-reported zero looks the same as a
        /// failure. Failures are logged with the trace-on error text.
        /// </summary>
        public async Task<ushort> SetTracePausedAsync(ushort tagID)
        {
            if (commState != StateCommExsys.Connected)
                return 0;

            ResetPingTimer();

            var response = await commApp.TracePausedAsync(tagID);
            if (response is TracePausedInfo)
            {
                return (response as TracePausedInfo).TagID;
            }

            LogService?.Error(this, String.Format(Strings.TraceOnError, response.ToString()), null);
            return 0;
        }


        /// <summary>
        /// Set the Go to tag asynchronously
        /// </summary>
        public async void SetTracePassToAsync(ushort tagID)
        {
            // Asks the device to run on to the given tag; success and failure are only logged.
            if (commState != StateCommExsys.Connected)
                return;

            ResetPingTimer();

            var response = await commApp.TracePassToAsync(tagID);
            if (response is CompleteOperation)
            {
                LogService?.Info(this, String.Format(Strings.RequestPassTo, tagID), null);
            }
            else
            {
                LogService?.Error(this, String.Format(Strings.RequestPassToError, response.ToString()), null);
            }
        }

        /// <summary>
        /// Based on the last accepted heartbeat: true only in Job or WaitLicense. It is false in
        /// Unknown, which Start and a connection close set.
        /// </summary>
        public bool AlgoritmReady
        {
            get
            {
                return deviceState == StateDeviceExsys.Job || deviceState == StateDeviceExsys.WaitLicense;
            }
        }
                
        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Disposing releases the heartbeat timer and the protocol application, which owns the
            // connection.
            if (disposing)
            {
                // Release managed resources
                hbTimer.Dispose();
                commApp.Dispose();
            }
        }

        /// <summary>
        /// Calls Dispose(true) to release the timer and the protocol application.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The object cleanup code goes in the Dispose(bool) method
            GC.SuppressFinalize(this);
        }
    }
}
