/*
 * Item wrappers used by the list and check-list editors. ItemEnumView shows one enum entry, built
 * from its value and description with Strings.EnumItemFormat. ItemCheckView holds one bit position
 * and forwards check requests to the owning view model's handler instead of storing them; only
 * UpdateChackState changes the state it shows.
 */
using DrawioSELRIREN.Controls;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;
using System;

namespace ZalbeVik.Module.ViewModels
{
    public class ItemEnumView
    {
        public readonly EnumItem enumItem;

        public ItemEnumView(EnumItem enumItem)
        {
            this.enumItem = enumItem;
        }

        public override string ToString()
        {
            if (enumItem == null)
                return string.Empty;
            // A null enumItem shows empty text instead of throwing.
            return string.Format(Strings.EnumItemFormat, enumItem.Value, enumItem.Descrition);
        }
        public string EnumDiplayValue { get => ToString(); }
    }

    public class ItemCheckView : ViewModel
    {
        public readonly byte bitVal;
        private bool check;
        private event EventHandler<CheckStateEventArgs> Handler;

        public bool Checked
        {
            get => check;
            // Setting Checked does not change check. It only raises Handler with the requested
            // state, and the shown state changes only when UpdateChackState is called.
            set { Handler?.Invoke(this, new CheckStateEventArgs(value)); }
        }

        public string Name { get; }

        public void UpdateChackState(bool check)
        {
            // PropertyChanged is raised only on a real change, so pushing a mask in which most
            // bits stay the same notifies only for the bits that flip.
            if (this.check != check)
            {
                this.check = check;
                OnPropertyChanged(nameof(Checked));
            }
        }

        public ItemCheckView(byte bitVal, string name, bool check, EventHandler<CheckStateEventArgs> handler)
        {
            this.bitVal = bitVal;
            Name = name;
            this.check = check;
            Handler = handler;
        }
    }
}
