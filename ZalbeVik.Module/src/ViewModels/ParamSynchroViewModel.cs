/*
 * Compares one parameter's value in the project with the value read from the connected device, and
 * copies it in either direction. The device is read once in the constructor and again after each
 * write. A null read means there is no device value: either the device returned nothing, or
 * converting to the parameter's data type failed, which is logged. The communicator's trace mode,
 * captured at construction, picks the window's mode. Outside trace mode the device value is
 * read-only and the two sync commands apply; in trace mode the user edits a value and writes it
 * straight to the device.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;

using ReactiveUI;

using IxmeDex.DbAccess;
using IxmeDex.Core;
using IxmeDex.Translator;

using IxmeDex.DOM;

using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;

namespace ZalbeVik.Module.ViewModels {
	public class ParamSynchroViewModel : ViewModel {
		readonly Communicator commDev;
		public readonly Editor editor;
		readonly ParameterViewModel vmParameter;
		readonly bool isDebugMode;

		public string WindowTittle => isDebugMode ? Culture.Strings.ParameterWriteTitleWindow : Culture.Strings.ParameterSynchroTitleWindow;

		public ParamSynchroViewModel(Editor editor, Communicator commDev, ParameterViewModel vmParameter) {
			this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
			this.commDev = commDev ?? throw new ArgumentNullException(nameof(commDev));
			this.vmParameter = vmParameter ?? throw new ArgumentNullException(nameof(vmParameter));

			// Trace mode is read only once, so a later change on the communicator does not switch
			// an open window.
			isDebugMode = commDev.TraceMode;
			deviceValue = RequestValueFromDevice();
			// Items is set only for list and check-list parameter view models and stays null for
			// every other kind.
			if (vmParameter is BtnListParameterViewModel) Items = (vmParameter as BtnListParameterViewModel).Items;
			if (vmParameter is BtnCheckListParameterViewModel) Items = (vmParameter as BtnCheckListParameterViewModel).Items;
		}

		public string ParameterName => string.Format(Culture.Strings.ParameterFullFormat, vmParameter.Tag.UnitType.Label, vmParameter.Tag.ID, vmParameter.TemplProperty.Label);

		public string ProjectValue => Convert.ToString(vmParameter.Value);

		object? deviceValue;
		public object? DeviceValue {
			get => deviceValue;
			set => deviceValue = value;
		}

		public readonly ObservableCollection<ItemEnumView>? Items;

		public bool IsDeviceValueReadOnly => !isDebugMode;

		public bool IsValueBoxCommands => isDebugMode;

		object? RequestValueFromDevice() {
			// The parameter is read by tag ID and property number; the formatted label is the same
			// one passed to every write in this class.
			ProcessValue? value = commDev.GetParameterValue(vmParameter.Tag.ID, (byte)vmParameter.TemplProperty.Num, string.Format(Culture.Strings.ParameterFullFormat, vmParameter.Tag.UnitType.Label, vmParameter.Tag.ID, vmParameter.TemplProperty.Label));
			if (value == null) return null;
			// A value that cannot be converted to the parameter's data type is logged and treated
			// like a missing read.
			DataValue? devValue = null; try { devValue = new DataValue(value.Value, (vmParameter.ConnProperty as Parameter).Value.DataType); } catch (Exception e) { commDev.LogService.Error(this, e.Message); return null; }
			return vmParameter.ConvertDataValueToViewObject(devValue);
		}

		/// <summary>
		/// Copying to the project needs a device value that is neither null nor an empty string.
		/// </summary>
		public bool ToProjectSynchroEnabled => !isDebugMode && deviceValue != null && !deviceValue.Equals(string.Empty);

		public bool ToDeviceSynchroEnabled => !isDebugMode;

		public bool SetParameterCommandVisible => isDebugMode;

		/// <summary>
		/// Outside trace mode the text box always shows; in trace mode it shows only for text
		/// parameter view models.
		/// </summary>
		public bool IsText => !isDebugMode || isDebugMode && vmParameter is BtnTextParameterViewModel;

		public bool IsList => isDebugMode && vmParameter is BtnListParameterViewModel;

		ReactiveCommand<Unit, Unit>? toProjectSynchroCommand;
		public ReactiveCommand<Unit, Unit> ToProjectSynchroCommand => toProjectSynchroCommand ??= ReactiveCommand.Create(
			() => {
				// When the device value equals the project value, nothing is assigned and no
				// change is raised.
				if (deviceValue != null && !vmParameter.Value.Equals(deviceValue)) {
					vmParameter.Value = deviceValue;
					OnPropertyChanged(nameof(ProjectValue));
				}
			}
		);

		ReactiveCommand<Unit, Unit>? toDeviceSynchroCommand;
		public ReactiveCommand<Unit, Unit> ToDeviceSynchroCommand => toDeviceSynchroCommand ??= ReactiveCommand.Create(
			() => {
				if (deviceValue != null && !vmParameter.Value.Equals(deviceValue)) {
					// The project's current value is written, not the displayed device value; the
					// device is then read back so the display shows what it now holds.
					commDev.SetParameterValue(vmParameter.Tag.ID, (byte)vmParameter.TemplProperty.Num, (vmParameter.ConnProperty as Parameter).Value, string.Format(Culture.Strings.ParameterFullFormat, vmParameter.Tag.UnitType.Label, vmParameter.Tag.ID, vmParameter.TemplProperty.Label));
					deviceValue = RequestValueFromDevice();
					OnPropertyChanged(nameof(DeviceValue));
				}
			}
		);

		ReactiveCommand<Unit, Unit>? setParameterCommand;
		public ReactiveCommand<Unit, Unit> SetParameterCommand => setParameterCommand ??= ReactiveCommand.Create(
			() => {
				// Only text and list parameter view models choose a value here before the
				// conversion below.
				object? value = null;
				if (vmParameter is BtnTextParameterViewModel) {
					// An empty, blank or unread text entry is sent as 0.
					if (deviceValue == null || deviceValue.ToString().Trim().Equals(string.Empty))
						value = 0;
					else
						value = deviceValue;
				}
				if (vmParameter is BtnListParameterViewModel) {
					// No item, or an item with an empty value, is sent as 0.
					if (deviceValue == null || ((ItemEnumView)deviceValue).enumItem.Value.Equals(string.Empty))
						value = 0;
					else
						value = ((ItemEnumView)deviceValue).enumItem.Value;
				}
				// If conversion fails, the error is logged and the command returns before anything
				// is written to the device.
				DataValue? devValue = null; try { devValue = new DataValue(value, (vmParameter.ConnProperty as Parameter).Value.DataType); } catch (Exception e) { commDev.LogService.Error(this, e.Message); return; }
				commDev.SetParameterValue(vmParameter.Tag.ID, (byte)vmParameter.TemplProperty.Num, devValue, string.Format(Culture.Strings.ParameterFullFormat, vmParameter.Tag.UnitType.Label, vmParameter.Tag.ID, vmParameter.TemplProperty.Label));
				// After the write the device is read again. If its value still differs from the
				// project, the project takes the device's value, so both sides show the same
				// value.
				deviceValue = RequestValueFromDevice();
				OnPropertyChanged(nameof(DeviceValue));
				if (deviceValue != null && !vmParameter.Value.Equals(deviceValue)) {
					vmParameter.Value = deviceValue;
					OnPropertyChanged(nameof(ProjectValue));
				}
			}

		);
	}
}
