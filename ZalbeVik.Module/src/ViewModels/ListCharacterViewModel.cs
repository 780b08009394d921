/*
 * Edits a character property by choosing from the enumeration the editor supplies for its template
 * property. Reading converts the stored character's value to a string and returns the item with
 * that value. With no stored character, it returns the item whose value is empty. Writing does the
 * reverse: an empty-valued item is stored as null, and any other item as its value. A read returns
 * null when no item matches.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module.ViewModels
{
    public class ListCharacterViewModel : CharacterViewModel
    {
        public ObservableCollection<ItemEnumView> Items { get; }

        public ListCharacterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {
            Items = new ObservableCollection<ItemEnumView>();
            foreach (EnumItem item in editor.GetEnumForProperty(templProperty))
            {
                Items.Add(new ItemEnumView(item));
            }
        }

        protected override object GetPropertyValue()
        {
            if (ConnProperty != null)
            {
                return Items.FirstOrDefault((a) => a.enumItem.Value.Equals(Convert.ToString(((Character)ConnProperty).Value)));
            }
            else
            {
                return Items.FirstOrDefault((a) => a.enumItem.Value.Equals(string.Empty));
            }
        }

        protected override void SetPropertyValue(object value)
        {
            object tagProp = ((ItemEnumView)value).enumItem.Value.Equals(string.Empty) ? null : ((ItemEnumView)value).enumItem.Value;
            base.SetPropertyValue(tagProp);
        }
    }
}
