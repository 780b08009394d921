using System;
using System.Collections.ObjectModel;
using System.Reactive;

using Avalonia.Threading;

using ReactiveUI;

using IxmeDex.Core;

using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;

namespace ZalbeVik.Module.ViewModels {

	/// <summary>\~english Represents child view inside the <see cref="DeviceViewModel"/>
	/// <para>\~russian Представляет дочерний вид внутри <see cref="DeviceViewModel"/></para></summary>
	class ChildDeviceVM {

		/// <summary>\~english Data source for view
		/// <para>\~russian Источник данных для просмотра</para></summary>
		readonly IDeviceViewModel source;

		public ChildDeviceVM(IDeviceViewModel source) => this.source = source;

		public string Title => source.Title;

		public DeviceViewMode Mode => source.Mode;

		public bool Visible {
			get => source.Visible;
			set => source.Visible = value;
		}
	}

	/// <summary>\~english ViewModel of UI
	/// <para>\~russian ViewModel для UI</para></summary>
	class DeviceViewModel : ViewModel, ILogService {

		/// <summary>\~english Maximum ip saving address counb
		/// <para>\~russian Максимальный счетчик адресов сохранения ip-адресов</para></summary>
		const int MAX_IP_ADDRESS_SAVE_COUNT = 10;

		/// <summary>\~english The communication object from <see cref="ZalbeVik.Module.Models"/>
		/// <para>\~russian Коммуникационный объект из <see cref="ZalbeVik.Module.Models"/></para></summary>
		readonly Communicator commDev;

		/// <summary>\~english Collecting all item dta source for <see cref="Views"/>
		/// <para>\~russian Сбор всех элементов дает источник данных для <see cref="Views"/></para></summary>
		public ObservableCollection<ChildDeviceVM> Views { get; private set; } = new ObservableCollection<ChildDeviceVM>();

		/// <summary>\~english An action tiem for switching views
		/// <para>\~russian Один элемент действия для переключения представлений</para></summary>
		ChildDeviceVM selectedView;

		/// <summary>\~english List of used ip addresses
		/// <para>\~russian Список используемых IP-адресов</para></summary>
		public ObservableCollection<string> IPAddressList { get; } = new ObservableCollection<string>();

		public DeviceViewModel(Communicator commDev, params IDeviceViewModel[] childVMs) {
			this.commDev = commDev ?? throw new ArgumentNullException(nameof(commDev));
			// At least one child is required because the first one is selected straight away.
			if (childVMs.Length == 0) throw new ArgumentNullException(nameof(childVMs));
			// Registers this view model as the communicator's log sink, so device messages land in
			// MessageList.
			commDev.LogService = this;

			foreach (IDeviceViewModel child in childVMs) Views.Add(new ChildDeviceVM(child));

			SelectedView = Views[0];

			// Settings may hold no list yet; creating it here lets ActivateCommand clear and
			// refill it without a null check.
			if (Module.Settings.OpenLastIPAddreses == null) Module.Settings.OpenLastIPAddreses = new System.Collections.Generic.List<string>();
			foreach (string ip in Module.Settings.OpenLastIPAddreses) IPAddressList.Add(ip);
			// Must run after SelectedView is set, because CommunicationStateUpdate writes
			// SelectedView.Visible.
			CommunicationParamUpdate();
			CommunicationStateUpdate();
		}

		public ChildDeviceVM SelectedView {
			get => selectedView;
			set {
				selectedView = value;
				if (selectedView != null) UpdateView(selectedView.Mode);
				OnPropertyChanged(nameof(SelectedView));
			}
		}

		void UpdateView(DeviceViewMode mode) {
			// Exactly the child whose mode matches becomes visible; every other child is hidden.
			foreach (var child in Views) child.Visible = child.Mode == mode;
		}

		public ObservableCollection<string> MessageList => commDev.MessageList;

		/// <summary>\~english The event occurs when a message selected
		/// <para>\~russian Событие воздействует, когда выбрано сообщение</para></summary>
		public event EventHandler<object>? OnSelectMessage;
		void MessageStub(object sender, object e) => OnSelectMessage?.Invoke(sender, null);

		void MessageListDispatch(string text) {
			if (Dispatcher.UIThread.CheckAccess()) {
				// Newest message goes first, stamped with local time when it is dispatched on the
				// UI thread, not when it was raised.
				MessageList.Insert(0, string.Format(Culture.Strings.MessageTimeFormat, DateTime.Now.ToString(), text));
				OnPropertyChanged(nameof(MessageList));

			} else {
				Dispatcher.UIThread.InvokeAsync(() => MessageListDispatch(text), DispatcherPriority.Normal);
			}
		}

		public void Info(object sender, string text, object source = null) => MessageListDispatch(string.Format(Culture.Strings.MessageInfoFormat, text));

		public void Success(object sender, string text, object source = null) => MessageListDispatch(string.Format(Culture.Strings.MessageSuccessFormat, text));

		public void Warning(object sender, string text, object source = null) => MessageListDispatch(string.Format(Culture.Strings.MessageWarningFormat, text));

		public void Error(object sender, string text, object source = null) => MessageListDispatch(string.Format(Culture.Strings.MessageErrorFormat, text));

		bool ipAddressEnabled;
		public bool IPAddressEnabled => ipAddressEnabled;

		public string IPAddress { get; set; }

		bool tcpPortEnabled;
		public bool TCPPortEnabled => tcpPortEnabled;

		public string TCPPort { get; set; }

		bool activateCommandEnabled;
		public bool ActivateCommandEnabled => activateCommandEnabled;

		bool deactivateCommandEnabled;
		public bool DeactivateCommandEnabled => deactivateCommandEnabled;

		public void EventRegistry() {
			commDev.OnCommunicatorEvent += DoCommunicatorAction;
		}

		public void EventDeregistry() {
			commDev.OnCommunicatorEvent -= DoCommunicatorAction;
		}

		void CommunicationStateUpdate() {
			if (commDev.CommState == StateCommExsys.Unactive) {
				ipAddressEnabled = true;
				tcpPortEnabled = true;
				activateCommandEnabled = true;
				deactivateCommandEnabled = false;
				isListViewsVisible = false;
				SelectedView.Visible = false;

			} else {
				ipAddressEnabled = false;
				tcpPortEnabled = false;
				activateCommandEnabled = false;
				deactivateCommandEnabled = true;
				isListViewsVisible = true;
				SelectedView.Visible = true;
			}

			OnPropertyChanged(nameof(IPAddressEnabled));
			OnPropertyChanged(nameof(IPAddressList));
			OnPropertyChanged(nameof(TCPPortEnabled));
			OnPropertyChanged(nameof(ActivateCommandEnabled));
			OnPropertyChanged(nameof(DeactivateCommandEnabled));
			OnPropertyChanged(nameof(ListViewsVisible));
		}

		bool isListViewsVisible;
		public bool ListViewsVisible => isListViewsVisible;

		void CommunicationParamUpdate() {
			// With no address or port on the communicator, the fields fall back to the most recent
			// saved address and the saved or default port.
			// An inactive communicator may still hold the simulator core's port.
			if (string.IsNullOrEmpty(commDev.IPAdress) || commDev.TCPPort == 0 || commDev.CommState == StateCommExsys.Unactive) {
				if (Module.Settings.OpenLastIPAddreses != null && Module.Settings.OpenLastIPAddreses.Count > 0)
					IPAddress = Module.Settings.OpenLastIPAddreses[0];
				TCPPort = Convert.ToString(Module.Settings.OpenLastTCPPort != 0 ? Module.Settings.OpenLastTCPPort : commDev.TCPPortDefault);

			} else {
				IPAddress = commDev.IPAdress;
				TCPPort = Convert.ToString(commDev.TCPPort);
			}

			OnPropertyChanged(nameof(IPAddress));
			OnPropertyChanged(nameof(TCPPort));
		}

		/// <summary>\~english Processing of communication event handler
		/// <para>\~russian Обработка обработчика события связи</para></summary>
		/// <params name="sender">\~english The source of the event
		/// <para>\~russian Источник мероприятия</para></param>
		/// <params name="e">\~english The event data
		/// <para>\~russian Данные события</para></param>
		void DoCommunicatorAction(object sender, CommunicatorEventArgs e) {
			if (Dispatcher.UIThread.CheckAccess()) CommunicationStateUpdate();
			else Dispatcher.UIThread.InvokeAsync(CommunicationStateUpdate, DispatcherPriority.Normal);
		}

		ReactiveCommand<Unit, Unit>? activateCommand;
		public ReactiveCommand<Unit, Unit> ActivateCommand => activateCommand ??= ReactiveCommand.Create(
			() => {
				// The recent list changes only after Start succeeds, so addresses that fail to
				// connect are never remembered.
				if (commDev.Start(TypeCommExsys.Device, IPAddress, TCPPort)) {
					bool coincided = false;
					for (int i = 0; i < IPAddressList.Count; ++i) {
						if (IPAddressList[i].Equals(IPAddress)) {
							// An address already in the list moves to the top and is not
							// duplicated.
							if (i != 0) IPAddressList.Move(i, 0);
							coincided = true;
							break;
						}
					}

					if (coincided == false) {
						IPAddressList.Insert(0, IPAddress);
						while (IPAddressList.Count > MAX_IP_ADDRESS_SAVE_COUNT) IPAddressList.RemoveAt(IPAddressList.Count - 1);
					}

					// Rewrites the settings list in the same order so the first entry is the most
					// recently used address at next startup.
					Module.Settings.OpenLastIPAddreses.Clear();
					foreach (string ip in IPAddressList) Module.Settings.OpenLastIPAddreses.Add(ip);
					Module.Settings.OpenLastTCPPort = commDev.TCPPort;
				}
			},
			new PropertyBool(this, a => commDev.CommState == StateCommExsys.Unactive).WhenAnyValue(x => x.IsTrue)
		);

		ReactiveCommand<Unit, Unit>? deactivateCommand;
		public ReactiveCommand<Unit, Unit> DeactivateCommand => deactivateCommand ??= ReactiveCommand.Create(
			() => commDev.Stop(),
			new PropertyBool(this, a => commDev.CommState != StateCommExsys.Unactive).WhenAnyValue(x => x.IsTrue)
		);

		ReactiveCommand<Unit, Unit>? clearLogCommand;
		public ReactiveCommand<Unit, Unit> ClearLogCommand => clearLogCommand ??= ReactiveCommand.Create(() => {
			MessageList.Clear();
			OnPropertyChanged(nameof(MessageList));
		});
	}
}
