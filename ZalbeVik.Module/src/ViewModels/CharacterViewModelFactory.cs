/*
 * Picks the concrete character view model from the property's view-control description: an
 * enumeration yields the list model, and anything else yields the text model.
 */
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module.ViewModels
{
    public static class CharacterViewModelFactory
    {
        public static CharacterViewModel Create(UnitViewModel unitViewModel, Editor editor, Communicator commDevice, GenericTag tag, CustomTemplProperty templProperty, object connProperty)
        {
            PropertyEdititedView propertyView = PropertyEdititedView.Simple;
            // A null description leaves the view as Simple. A bit-mask description sets CheckList,
            // but only List is singled out below, so it still produces the text model.
            ViewCtrlItem propertyViewCtrl = editor.DBService.GetPropertyViewCtrl(templProperty);
            if (propertyViewCtrl != null)
            {
                if (propertyViewCtrl.HasEnum() != null)
                {
                    propertyView = PropertyEdititedView.List;
                }
                else if (propertyViewCtrl.HasBitMask() != null)
                {
                    propertyView = PropertyEdititedView.CheckList;
                }
            }
            if (propertyView == PropertyEdititedView.List)
            {
                return new ListCharacterViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
            }
            else
            {
                return new TextCharacterViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
            }
        }
    }
}
