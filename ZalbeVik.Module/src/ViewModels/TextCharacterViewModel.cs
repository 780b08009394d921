/*
 * Edits a character property as free text. Reading returns the stored character's value, or an
 * empty string when none exists. Writing stores null for text that is blank after trimming, such
 * as "   ". Any other value is passed on untrimmed, so " ab " keeps its spaces.
 */
using System;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module.ViewModels
{
    public class TextCharacterViewModel : CharacterViewModel
    {
        public TextCharacterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {

        }

        protected override object GetPropertyValue()
        {
            if (ConnProperty != null)
            {
                return ((Character)ConnProperty).Value;
            }
            else
            {
                return string.Empty;
            }
        }

        protected override void SetPropertyValue(object value)
        {
            object tagProp = value.ToString().Trim().Equals(string.Empty) ? null : value;
            base.SetPropertyValue(tagProp);
        }
    }
}
