using System;
using System.Reactive;

using Avalonia.Threading;

using ReactiveUI;

using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;

namespace ZalbeVik.Module.ViewModels {
	/// <summary>\~english ViewModel of UI for loading program in device
	/// <para>\~russian ViewModel для UI для загрузки программы в устройство</para></summary>
	class DeviceLoaderViewModel : ViewModel, IDeviceViewModel {

		/// <summary>\~english The communication object from <see cref="ZalbeVik.Module.Models"/>
		/// <para>\~russian Коммуникационный объект из <see cref="ZalbeVik.Module.Models"/></para></summary>
		readonly Communicator commDev;
		/// <summary>\~english The document object from <see cref="IxmeDex.DOM.Document"/>
		/// <para>\~russian Документ из <see cref="IxmeDex.DOM.Document"/></para></summary>
		readonly IxmeDex.DOM.Document document;
		/// <summary>\~english The editor object from <see cref="ZalbeVik.Module.Models"/>
		/// <para>\~russian Объект редактора из <see cref="ZalbeVik.Module.Models"/></para></summary>
		readonly Editor editor;

		/// <summary>\~english The title of current view of MainWindow
		/// <para>\~russian Заголовок текущего представления главного окна</para></summary>
		public string Title => Culture.Strings.ProjectLoadingPageTitle;

		public DeviceLoaderViewModel(Communicator commDev, IxmeDex.DOM.Document document, Editor editor) {
			this.commDev = commDev ?? throw new ArgumentNullException(nameof(commDev));
			this.document = document ?? throw new ArgumentNullException(nameof(document));
			this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
		}

		bool isVisible;
		public bool Visible {
			get => isVisible;
			set { isVisible = value; OnPropertyChanged(nameof(Visible));
				UpdateProperties();
			}
		}

		/// <summary>\~english Represents the mode of the current view of MainWindow used in the device list switcher
		/// <para>\~russian Представляет режим текущего представления главного окна, используемого в переключателе списка устройств</para></summary>
		public DeviceViewMode Mode => DeviceViewMode.Loader;

		/// <summary>
		/// Recomputes the load verdict from scratch; the first failing check wins, so the order
		/// sets which message the user sees when several problems exist at once.
		/// </summary>
		void UpdateProperties() {
			if (commDev.CommState != StateCommExsys.Connected) {
				reasonText = Culture.Strings.LoaderErrorNoConnect;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else if (!commDev.DeviceType.Equals(DeviceType)) {
				reasonText = Culture.Strings.LoaderErrorDeviceType;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else if (commDev.DeviceType.Equals(DeviceType) && !commDev.FirmwareVersion.Equals(FirmwareVersion)) {
				reasonText = Culture.Strings.LoaderErrorFirmwareVersion;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else if (editor.IsModified) {
				reasonText = Culture.Strings.LoaderErrorProjectNotSaved;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else if (!editor.HasSystemTag) {
				reasonText = Culture.Strings.LoaderErrorInvalidSystemTag;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else if (!editor.HasTaskTag) {
				reasonText = Culture.Strings.LoaderErrorInvalidTaskTag;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else if (commDev.DeviceState == StateDeviceExsys.WaitRestart) {
				reasonText = commDev.DeviceStateStr;
				hasLoadBlocking = true;
				reasonTextSeverity = ReasonMessageSeverity.Error;

			} else {
				// Project mismatch and newer-version cases only warn and leave loading enabled; an
				// empty ID or version from the device means nothing to compare and skips the
				// check.
				if (!commDev.ProjectUniqueID.Equals(string.Empty) && !commDev.ProjectUniqueID.Equals(document.UniqueId.ToString())) {
					reasonText = Culture.Strings.LoaderWarningProjectDiffer;
					hasLoadBlocking = false;
					reasonTextSeverity = ReasonMessageSeverity.Warning;

				} else if (!commDev.ProjectVersion.Equals(string.Empty) && Convert.ToInt32(commDev.ProjectVersion) > document.VersionId) {
					reasonText = Culture.Strings.LoaderWarningProjectLater;
					hasLoadBlocking = false;
					reasonTextSeverity = ReasonMessageSeverity.Warning;

				} else {
					// Severity is not reset here, so it keeps the last value; that is harmless
					// only because HasReasonText is false when the text is empty.
					reasonText = string.Empty;
					hasLoadBlocking = false;
				}
			}

			// Raised in one batch after every branch so bindings see a consistent text, severity
			// and enabled state.
			OnPropertyChanged(nameof(HasReasonText));
			OnPropertyChanged(nameof(ReasonText));
			OnPropertyChanged(nameof(LoadCommandEnabled));
            OnPropertyChanged(nameof(ReasonTextSeverity));
        }

		void DeviceLinkDispatch(CommunicatorEventArgs e) {
			if (Dispatcher.UIThread.CheckAccess()) {
				if (e.Action == EventCommExsys.Success_Load) {
					UpdateProperties();
				}

			} else {
				// Events can arrive off the UI thread; the call re-enters itself on the dispatcher
				// so UpdateProperties only touches bindings on the UI thread.
				Dispatcher.UIThread.InvokeAsync(() => DeviceLinkDispatch(e), DispatcherPriority.Normal);
			}
		}

		/// <summary>\~english Processing of communication event handler
		/// <para>\~russian Обработка обработчика события связи</para></summary>
		/// <params name="sender">\~english The source of the event
		/// <para>\~russian Источник мероприятия</para></param>
		/// <params name="e">\~english The event data
		/// <para>\~russian Данные события</para></param>
		void DoCommunicatorAction(object sender, CommunicatorEventArgs e) {
			// Only connection and load-success events matter here, and DeviceLinkDispatch then
			// refreshes only on Success_Load.
			if (e.Action == EventCommExsys.Connecting || e.Action == EventCommExsys.Success_Load) {
				DeviceLinkDispatch(e);
			}
		}

		void DeviceInfoDispatch() {
			if (Dispatcher.UIThread.CheckAccess()) {
				UpdateProperties();

			} else {
				Dispatcher.UIThread.InvokeAsync(() => DeviceInfoDispatch(), DispatcherPriority.Normal);
			}
		}

		/// <summary>\~english Processing of device information event handler
		/// <para>\~russian Обработка обработчика событий информации об устройстве</para></summary>
		/// <params name="sender">\~english The source of the event
		/// <para>\~russian Источник мероприятия</para></param>
		/// <params name="e">\~english The event data
		/// <para>\~russian Данные события</para></param>
		void DoDeviceInfo(object sender, EventArgs e) {
			DeviceInfoDispatch();
		}

		/// <summary>\~english Method of updating of view device heartbeat information on UI
		/// <para>\~russian Метод обновления информации о пульсе устройства представления на UI</para></summary>
		void UpdateHeartbeatInfo() {
			DeviceInfoDispatch();
		}

		/// <summary>\~english Device heartbeat information for transmission to UI stream
		/// <para>\~russian Информация о пульсе устройства для передачи в поток UI</para></summary>
		void DeviceHertbeatInfoDispatch() {
			if (Dispatcher.UIThread.CheckAccess()) {
				UpdateHeartbeatInfo();

			} else {
				Dispatcher.UIThread.InvokeAsync(() => DeviceHertbeatInfoDispatch(), DispatcherPriority.Normal);
			}
		}

		/// <summary>\~english Device heartbeat event handler processing
		/// <para>\~russian Обработка обработчика событий пульса устройства</para></summary>
		/// <params name="sender">\~english The source of the event
		/// <para>\~russian Источник мероприятия</para></param>
		/// <params name="e">\~english The event data
		/// <para>\~russian Данные события</para></param>
		void DoDeviceHeartbeat(object sender, EventArgs e) {
			DeviceHertbeatInfoDispatch();
		}

		/// <summary>\~english Registration communication and device event's handler method
		/// <para>\~russian Регистрация метода обработчика событий связи и устройства</para></summary>
		public void EventRegistry() {
			// Handlers hold this view model alive through the communicator, so every EventRegistry
			// call needs a matching EventDeregistry.
			commDev.OnCommunicatorEvent += DoCommunicatorAction;
			commDev.OnDeviceInfo += DoDeviceInfo;
			commDev.OnDeviceHeartbeat += DoDeviceHeartbeat;
		}

		/// <summary>\~english Deregistration communication and device event's handler method
		/// <para>\~russian Отмена регистрации события связи и метода обработчика событий устройства</para></summary>
		public void EventDeregistry() {
			commDev.OnCommunicatorEvent -= DoCommunicatorAction;
			commDev.OnDeviceInfo -= DoDeviceInfo;
			commDev.OnDeviceHeartbeat -= DoDeviceHeartbeat;
		}

		/// <summary>
		/// \~english Type of connected device
		/// <para>\~russian Тип подключенного устройства</para>
		/// </summary>
		public string DeviceType => document.Data.DeviceInfo.DeviceType;

		/// <summary>
		/// \~english Firmware version of connected device
		/// <para>\~russian Версия прошивки подключенного устройства</para>
		/// </summary>
		public string FirmwareVersion => String.Format(Culture.Strings.FirmwareVersionNumber, (document.Data.DeviceInfo.Version >> 16), (document.Data.DeviceInfo.Version & 0xFFFF));

		/// <summary>
		/// \~english Name of project file in editor
		/// <para>\~russian Имя файла проекта в редакторе</para>
		/// </summary>
		public string ProjectName => document.FullName;

		/// <summary>
		/// \~english Variant name of project file in editor
		/// <para>\~russian Имя варианта файла проекта в редакторе</para>
		/// </summary>
		public string ProjectVersion => document.VersionId.ToString();

		/// <summary>
		/// \~english Project ID of project file in editor
		/// <para>\~russian ID проекта файла проекта в редакторе</para>
		/// </summary>
		public string ProjectUniqueID => document.UniqueId.ToString().ToUpper();

		bool hasLoadBlocking;
		/// <summary>\~english Enabled state for <see cref="LoadCommand"/>
		/// <para>\~russian Состояние доступности <see cref="LoadCommand"/></para></summary>
		public bool LoadCommandEnabled => !hasLoadBlocking && commDev.DeviceState != StateDeviceExsys.WaitRestart;

		ReactiveCommand<Unit, Unit>? loadCommand;
		/// <summary>\~english The command loading project in device
		/// <para>\~russian Команда которая загружает проект в устройство</para></summary>
		public ReactiveCommand<Unit, Unit> LoadCommand => loadCommand ??= ReactiveCommand.Create(() => commDev.UploadProject(document));

		/// <summary>\~english Flag of null for ReasonText
		/// <para>\~russian Флаг null для ReasonText</para></summary>
		public bool HasReasonText => !reasonText.Equals(string.Empty);

		string reasonText = string.Empty;
		/// <summary>\~english The reason why it is currently not possible to load a program into the device
		/// <para>\~russian Причина невозможности загрузки программы в устройство в настоящее время</para></summary>
		public string ReasonText => reasonText;

		ReasonMessageSeverity reasonTextSeverity;
		/// <summary>
		/// \~english Severity for reason text
		/// <para>\~russian Серьезность для текста причины</para>
		/// </summary>
		public ReasonMessageSeverity ReasonTextSeverity {
			get => reasonTextSeverity;
			set {
				reasonTextSeverity = value;
				OnPropertyChanged(nameof(ReasonTextSeverity));
			}
		}
	}
}
