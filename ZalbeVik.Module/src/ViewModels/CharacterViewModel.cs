/*
 * Passes every constructor argument unchanged to PropertyViewModel and adds no behaviour. It is
 * the common type the character factory returns for both list and text editing.
 */
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module.ViewModels
{
    public class CharacterViewModel : PropertyViewModel
    {
        public CharacterViewModel(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, GenericTag tag, CustomTemplProperty templProperty, object connProperty)
            : base(unitViewModel, editor, commDevice, tag, templProperty, connProperty)
        {

        }
    }
}
