/*
 * Base view model for one template property of a tag, plus a helper that shows unsigned numbers as
 * decimal or "$"-prefixed hex. PropertyViewModel exposes Value, whose getter and setter route to
 * the GetPropertyValue and SetPropertyValue overrides. The base SetPropertyValue turns the pair of
 * ConnProperty and the new value into a delete, create or update call on the editor. It also
 * tracks whether editing is allowed and turns it off while the communicator's debugger is active;
 * EventDeregistry must be called to drop that subscription.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using DrawioSELRIREN.Controls;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Views;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// Holds an unsigned value in UIValue, capped by max_value. StrValue formats it as decimal or
    /// hex and parses user text back into it.
    /// </summary>
    public class ViewDynamicUIValue
    {
        private readonly uint max_value;
        private readonly string hex_dig;

        public bool IsHexForm { get; private set; }

        public ViewDynamicUIValue(uint InitValue, bool HexForm)
        {
            UIValue = InitValue;
            IsHexForm = HexForm;
            max_value = uint.MaxValue;
            hex_dig = "${0:X8}";
        }
        /// <summary>
        /// The ushort constructors use a 4-digit hex format and a ushort.MaxValue cap; the uint
        /// ones use 8 digits and uint.MaxValue.
        /// </summary>
        public ViewDynamicUIValue(ushort InitValue, bool HexForm)
        {
            UIValue = InitValue;
            IsHexForm = HexForm;
            max_value = ushort.MaxValue;
            hex_dig = "${0:X4}";
        }
        public ViewDynamicUIValue(uint InitValue, string StrValue, bool HexForm)
        {
            UIValue = InitValue;
            max_value = uint.MaxValue;
            IsHexForm = HexForm;
            this.StrValue = StrValue;
            hex_dig = "${0:X8}";
        }
        public ViewDynamicUIValue(ushort InitValue, string StrValue, bool HexForm)
        {
            UIValue = InitValue;
            max_value = ushort.MaxValue;
            IsHexForm = HexForm;
            this.StrValue = StrValue;
            hex_dig = "${0:X4}";
        }
        public ViewDynamicUIValue(uint InitValue, string StrValue, bool HexForm, uint MaxValue)
        {
            UIValue = InitValue;
            max_value = MaxValue;
            IsHexForm = HexForm;
            this.StrValue = StrValue;
            hex_dig = "${0:X8}";
        }
        /// <summary>
        /// Here the cap comes from MaxValue, while the display still uses four hex digits.
        /// </summary>
        public ViewDynamicUIValue(ushort InitValue, string StrValue, bool HexForm, uint MaxValue)
        {
            UIValue = InitValue;
            max_value = MaxValue;
            IsHexForm = HexForm;
            this.StrValue = StrValue;
            hex_dig = "${0:X4}";
        }

        public uint UIValue { get; private set; }
        public string StrValue
        {
            get
            {
                // For example, 4660 from a ushort constructor shows "$1234" in hex form and "4660"
                // otherwise.
                if (IsHexForm)
                    return string.Format(hex_dig, UIValue);
                return string.Format("{0}", UIValue);
            }
            set
            {
                string src = value.Trim();
                // Blank text sets the value to 0 and leaves IsHexForm as it was.
                if (src.Length == 0)
                {
                    UIValue = 0;
                    return;
                }
                if (src.Substring(0, 1).Equals("$"))
                {
                    try
                    {
                        // Every "$" is removed and the rest is parsed as hex. On a parse failure
                        // or a value above max_value, UIValue keeps its old value, but IsHexForm
                        // still becomes true.
                        uint IntVal = uint.Parse(value.Replace("$", ""), System.Globalization.NumberStyles.HexNumber);
                        if (IntVal >= 0 && IntVal <= max_value)
                            UIValue = IntVal;
                    }
                    catch
                    { }
                    IsHexForm = true;
                    return;
                }
                try
                {
                    // Decimal path. For example, "70000" with a ushort cap exceeds 65535, so
                    // UIValue keeps its previous value; IsHexForm becomes false either way.
                    UInt32 IntVal = UInt32.Parse(value);
                    if (IntVal >= 0 && IntVal <= max_value)
                        UIValue = IntVal;
                }
                catch
                { }

                IsHexForm = false;
                return;
            }
        }
    }

    /// <summary>
    /// Base view model that binds one template property of a tag to the editor and to the
    /// communicator's debugger state.
    /// </summary>
    public class PropertyViewModel : ViewModel
    {
        protected readonly Editor editor;
        protected readonly Communicator commDevice;
        protected readonly UnitViewModel unitViewModel;

        public GenericTag Tag { get; }

        public CustomTemplProperty TemplProperty { get; }

        /// <summary>
        /// The stored property object, or null when none exists; its presence decides between
        /// create, update and delete in SetPropertyValue.
        /// </summary>
        public object ConnProperty { get; set; }

        public ushort Num { get => GetPropNum();  }
        protected virtual ushort GetPropNum()
        {
            return TemplProperty.Num;
        }

        public string Label { get => GetPropLabel();  }
        protected virtual string GetPropLabel()
        {
            return TemplProperty.Label;
        }
        public virtual string Name { get => GetPropName();  }
        protected virtual string GetPropName()
        {
            return TemplProperty.Name;
        }
        /// <summary>
        /// Asked of the editor on every read; it is not cached.
        /// </summary>
        public bool ReadOnly { get => editor.CheckReadOnlyProperty(TemplProperty); }

        public PropertyViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, GenericTag tag, CustomTemplProperty templProperty, object connProperty)
        {
            this.commDevice = commDevice ?? throw new ArgumentNullException(nameof(commDevice));
            this.unitViewModel = unitViewModel ?? throw new ArgumentNullException(nameof(unitViewModel));
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));

            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            TemplProperty = templProperty ?? throw new ArgumentNullException(nameof(templProperty));
            ConnProperty = connProperty;

            // Editing starts disabled if the debugger is already active when the view model is
            // built.
            isValueEdited = !commDevice.IsActiveDebug;

            commDevice.OnDebugerState += DoDebugerStateEvent;
        }

        public virtual void EventDeregistry()
        {
            commDevice.OnDebugerState -= DoDebugerStateEvent;
        }

        public bool IsControlButtonEnabled { get => GetControlButtonEnabled();  }
        public bool IsHintControlButton { get => true; }
        protected virtual bool GetControlButtonView()
        {
            return false;
        }
        protected virtual bool GetControlButtonEnabled()
        {
            return false;
        }

        public object Value
        {
            // While Value is being reset, the getter returns null without calling
            // GetPropertyValue. The setter writes first and only then posts the change
            // notification.
            get => IsResetting(nameof(Value)) ? null : GetPropertyValue();
            set
            {
                SetPropertyValue(value);
                PostPropertyChanged(nameof(Value));
            }
        }
        protected virtual object GetPropertyValue()
        {
            return null;
        }
        protected virtual void SetPropertyValue(object value)
        {
            // Stored property and null value means delete. No property and a value means create on
            // Tag. Both present means update. Neither present means nothing is done.
            if (ConnProperty != null && value == null)
            {
                editor.DeleteProperty(TemplProperty, ConnProperty);
                return;
            }
            if (ConnProperty == null && value != null)
            {
                editor.CreateProperty(Tag, TemplProperty, value);
                return;
            }
            if (ConnProperty != null && value != null)
            {
                editor.UpdateProperty(TemplProperty, ConnProperty, value);
                return;
            }
        }
        /// <summary>
        ///  Принудительное обновление отображения значения
        ///  (при записи свойства не из грида)
        /// </summary>
        public void UpdateViewState()
        {
            // Raising the change makes bindings read Value again, which runs GetPropertyValue and,
            // for check lists, re-syncs the check items.
            OnPropertyChanged(nameof(Value));
        }

        // Активация редактирования параметра
        public bool IsEnabledSimpleProp { get => GetEnabledSimpleProp(); }
        protected virtual bool GetEnabledSimpleProp()
        {
            return true;
        }

        // Запрет редактирования
        private bool isValueEdited = true;
        public bool IsValueEdited
        {
            // Editing is allowed only while the debugger is inactive and the property is not
            // read-only.
            get => isValueEdited && !ReadOnly;
            private set { isValueEdited = value; }
        }

        private void DoDebugerStateEvent(object sender, DebugerStateEventArgs e)
        {
            // Each debugger state event turns editing off when the debugger is active, on
            // otherwise, and notifies the binding.
            IsValueEdited = !e.ActiveFlag;
            OnPropertyChanged(nameof(IsValueEdited));
        }
    }
}
