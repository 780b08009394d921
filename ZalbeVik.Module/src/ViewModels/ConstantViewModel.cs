/*
 * View models that edit a tag's constant property, each deciding how the stored value is shown and
 * written back. Each subclass overrides GetPropertyValue to turn the connected Constant in
 * ConnProperty into a view object, and SetPropertyValue to turn user input into a raw value. Input
 * meaning "zero" or "empty" is mostly mapped to null, so the base class deletes the stored
 * constant, or creates none, rather than storing zero. The list variant fills Items once in its
 * constructor. The check-list variant rebuilds a whole bit mask on every click. The file-name
 * variant handles plain or hex text and offers a file picker command.
 */
using Avalonia.Collections;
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
    /// Shows the constant as one choice out of Items. Which choices appear depends on the property
    /// number and the constant's type, and they are fixed at construction.
    /// </summary>
    public class ListConstantViewModel : ConstantViewModel
    {
        public ObservableCollection<ItemEnumView> Items { get; }

        public ListConstantViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
            Items = new ObservableCollection<ItemEnumView>();

            List<EnumItem> enums;
            // Property number 1 takes its choices from editor.GetTasksEnum. A boolean constant
            // gets a fixed False/True pair with values "0" and "1". Any other property uses the
            // enum defined for it.
            if (templProperty.Num == 1)
                enums = editor.GetTasksEnum(templProperty);
            else if (((TemplConstant)TemplProperty).ConstantType is TemplBoolConst)
                enums = new List<EnumItem>()
                {
                    new EnumItem() {OwnerTempl = templProperty, Descrition = Strings.False, Value = "0"},
                    new EnumItem() {OwnerTempl = templProperty, Descrition = Strings.True, Value = "1"},
                };
            else
            {
                enums = editor.GetEnumForProperty(templProperty);
                // Only the enum from GetEnumForProperty is sorted by description; the tasks list
                // and the bool pair keep their own order.
                enums.Sort(new EnumItemDescriptionComparer());
                if (((TemplConstant)TemplProperty).ConstantType is TemplValueTypeConst)
                {
                    // A value-type constant with no enum defined falls back to the four ValueTypes
                    // members. Each member's name is its description and its byte value, as a
                    // string, is its Value.
                    if (enums.Count == 0)
                    {
                        enums = new List<EnumItem>()
                        {
                            new EnumItem() {OwnerTempl = templProperty, Descrition = Convert.ToString(ValueTypes.Default), Value = Convert.ToString((byte)ValueTypes.Default)},
                            new EnumItem() {OwnerTempl = templProperty, Descrition = Convert.ToString(ValueTypes.RO), Value = Convert.ToString((byte)ValueTypes.RO)},
                            new EnumItem() {OwnerTempl = templProperty, Descrition = Convert.ToString(ValueTypes.RW), Value = Convert.ToString((byte)ValueTypes.RW)},
                            new EnumItem() {OwnerTempl = templProperty, Descrition = Convert.ToString(ValueTypes.HiddenRW), Value = Convert.ToString((byte)ValueTypes.HiddenRW)},
                        };
                    }
                }
            }
            foreach (var step in enums)
            {
                Items.Add(new ItemEnumView(step));
            }
        }

        /// <summary>
        /// Looks up the item whose Value string equals the stored constant converted to string, so
        /// stored 1 on a bool constant gives "1", the True item. With no stored constant, the "0"
        /// item stands for the default. If nothing matches, the result is null.
        /// </summary>
        protected override object GetPropertyValue()
        {
            object result = null;
            if (ConnProperty == null)
                result = Items.FirstOrDefault(a => a.enumItem.Value.Equals("0"));
            else
                result = Items.FirstOrDefault(a => a.enumItem.Value.Equals(Convert.ToString(((Constant)ConnProperty).Value)));
            return result;
        }

        protected override void SetPropertyValue(object value)
        {
            object val = null;
            if (value is ItemEnumView)
            {
                // An item whose Value is "" or "0" becomes null, so the base deletes the stored
                // constant or creates none. Any other Value string is stored as is. A value that
                // is not an ItemEnumView also ends up as null.
                val = ((ItemEnumView)value).enumItem.Value.Equals(String.Empty) || ((ItemEnumView)value).enumItem.Value.Equals("0") ? null : ((ItemEnumView)value).enumItem.Value;
            }
            base.SetPropertyValue(val);
        }
    }

    /// <summary>
    /// Edits the constant as a bit mask, with one ItemCheckView per bit position.
    /// </summary>
    public class CheckListConstantViewModel : ConstantViewModel
    {
        public CheckListConstantViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                        GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
            CheckList = new ObservableCollection<ItemCheckView>();
            List<EnumItem> enums = editor.GetEnumForProperty(templProperty);
            if (enums.Count > 0)            // Если конечное свойство маска битов
            {
                foreach (var step in enums)
                {
                    // Each enum Value is read as a bit position; Convert.ToByte throws for text
                    // that is not a number from 0 to 255.
                    CheckList.Add(new ItemCheckView(Convert.ToByte(step.Value), step.Descrition, false, DoCheckedItem));
                }
            }
            else  // если значение маски не определено
            {
                // Without an enum, one generic check item is made per bit of the constant's type,
                // at positions 0 to bitCount-1.
                int bitCount = ConstantValue.GetBitCount(((TemplConstant)TemplProperty).ConstantType.ConstantType);
                for (byte i = 0; i < bitCount; i++)
                {
                    CheckList.Add(new ItemCheckView(i, string.Format(Strings.BitItem, i), false, DoCheckedItem));
                }
            }
        }

        public ObservableCollection<ItemCheckView> CheckList { get; }

        // checked or unchecked
        private void DoCheckedItem(object sender, CheckStateEventArgs e)
        {
            // ItemCheckView's Checked setter calls this before that item's own state changes. So
            // the sender's bit comes from e.Check, while every other bit comes from its current
            // Checked state. For example, with bits 0 and 2 checked, checking bit 3 gives 1|4|8 =
            // 13. SetPropertyValue is called directly rather than through Value, so no Value
            // change notification is raised here.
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
        /// Only pushes the stored mask into each check item's state, clearing all of them when
        /// nothing is stored. It always returns null, because the state lives in the check items.
        /// </summary>
        protected override object GetPropertyValue()
        {
            object result = null;
            if (ConnProperty == null)
            {
                foreach (var step in CheckList)
                {
                    step.UpdateChackState(false);
                }
            }
            else
            {
                var val = Convert.ToUInt32(((Constant)ConnProperty).Value);
                foreach (var step in CheckList)
                {
                    step.UpdateChackState((val & (1 << step.bitVal)) != 0);
                }
            }

            return result;
        }

        protected override void SetPropertyValue(object value)
        {
            // A mask of 0 becomes null, so unchecking every bit deletes the stored constant.
            // Convert.ToUInt32 throws for values it cannot convert.
            object val = Convert.ToUInt32(value) == 0 ? null : value;
            base.SetPropertyValue(val);
        }
    }

    /// <summary>
    /// Edits the constant as text, with optional hex rendering and a file selection command that
    /// writes the chosen path into Value.
    /// </summary>
    public class FileNameConstantViewModel : ConstantViewModel
    {
        public FileNameConstantViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                        GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
        }

        protected override object GetPropertyValue()
        {
            string result = string.Empty;
            if (ConnProperty != null)
            {
                // Hex-view constants are formatted through ViewDynamicUIValue: a Short with 4 hex
                // digits, anything else with 8. For example, 255 as a Short shows "$00FF". Other
                // constants are shown as plain strings, and no stored constant shows empty text.
                if (editor.IsHexViewConstant((TemplConstant)TemplProperty))
                {
                    if (((TemplConstant)TemplProperty).ConstantType.ConstantType == ConstantTypes.Short)
                        result = new ViewDynamicUIValue(Convert.ToUInt16(((Constant)ConnProperty).Value), true).StrValue;
                    else
                        result = new ViewDynamicUIValue(Convert.ToUInt32(((Constant)ConnProperty).Value), true).StrValue;
                }
                else
                    result = Convert.ToString(((Constant)ConnProperty).Value);
            }
            return result;
        }

        protected override void SetPropertyValue(object value)
        {
            object val = null;
            if (editor.IsHexViewConstant((TemplConstant)TemplProperty))
            {
                // In hex mode, the StrValue setter parses "$"-prefixed hex or decimal text,
                // starting from 0. Blank, unparsable or out-of-range text leaves UIValue at 0,
                // which becomes null and deletes the constant. For example, "$1A" gives 26 and is
                // stored as the string "26".
                ViewDynamicUIValue viewDynamicUIValue = new ViewDynamicUIValue(0, string.Empty, true) { StrValue = value.ToString() };
                val = viewDynamicUIValue.UIValue == 0 ? null : viewDynamicUIValue.UIValue.ToString();
            }
            else
                val = value.ToString().Trim().Equals(string.Empty) || value.ToString().Trim().Equals("0") ? null : value;
            base.SetPropertyValue(val);
        }

        #region COMMANDS

        private ReactiveCommand<Unit, Unit> selectFileCommand;

        public ReactiveCommand<Unit, Unit> SelectFileCommand
        {
            get
            {
                // Created on first access and then reused. The dialog is filtered by the
                // certificate file template. A null or empty result leaves Value unchanged; a
                // chosen path goes through the Value setter and so through SetPropertyValue above.
                return selectFileCommand ?? (selectFileCommand = ReactiveCommand.Create(() =>
                {
                    var file = editor.DialogService.GetFile(string.Empty, string.Format(Strings.CertificateFilesTemplate, Module.CERTIFICATE_FILE_TEMPLATE), string.Empty);
                    if (!string.IsNullOrEmpty(file))
                        Value = file;
                }));
            }
        }
        #endregion
    }


    /// <summary>
    /// Common base type returned by ConstantViewModelFactory; it adds no behaviour over
    /// PropertyViewModel.
    /// </summary>
    public class ConstantViewModel : PropertyViewModel
    {
        public ConstantViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
        }

    }
}
