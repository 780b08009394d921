/*
 * Edits a constant property as text, shown in hexadecimal when the editor marks the template
 * constant for hex view. Reading converts the stored value to 16 bits for the NoDelayWordInvert
 * type and to 32 bits otherwise, then formats it through ViewDynamicUIValue. It returns an empty
 * string when no constant is stored.
 */
using System;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module.ViewModels
{
    public class TextConstantViewModel : ConstantViewModel
    {
        public TextConstantViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {

        }

        protected override object GetPropertyValue()
        {
            string tagProp = string.Empty;
            if (ConnProperty != null)
            {
                if (editor.IsHexViewConstant((TemplConstant)TemplProperty))
                {
                    if (((TemplConstant)TemplProperty).ConstantType.ConstantType == ConstantTypes.NoDelayWordInvert)
                    {
                        tagProp = new ViewDynamicUIValue(Convert.ToUInt16(((Constant)ConnProperty).Value), true).StrValue;
                    }
                    else
                    {
                        tagProp = new ViewDynamicUIValue(Convert.ToUInt32(((Constant)ConnProperty).Value), true).StrValue;
                    }
                }
                else
                {
                    tagProp = Convert.ToString(((Constant)ConnProperty).Value);
                }
            }
            return tagProp;
        }

        protected override void SetPropertyValue(object value)
        {
            object tagProp = null;
            if (editor.IsHexViewConstant((TemplConstant)TemplProperty))
            {
                // The text is parsed by assigning it to StrValue. A resulting value of 0 is stored
                // as null, and any other value as its ToString form.
                ViewDynamicUIValue tagPropValue = new ViewDynamicUIValue(0, string.Empty, true) { StrValue = value.ToString() };
                tagProp = (tagPropValue.UIValue == 0 ? null : tagPropValue.UIValue.ToString());
            }
            else
            {
                // Blank text, or text that trims to "0" such as " 0 ", is stored as null. Anything
                // else is passed on untrimmed, so "00" is passed as given.
                tagProp = value.ToString().Trim().Equals(string.Empty) || value.ToString().Trim().Equals("0") ? null : value;
            }
            base.SetPropertyValue(tagProp);
        }
    }
}
