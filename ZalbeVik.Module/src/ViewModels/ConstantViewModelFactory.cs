/*
 * Picks which constant view model edits a given template property. Property number 1 becomes a
 * list unless it is read-only. Any other property is judged by its view control from the database:
 * enum, then bit mask, then file reference. A bool or value-type constant whose control chose
 * nothing still becomes a list. Everything left falls back to TextConstantViewModel.
 */
using DrawioSELRIREN.Controls;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;
using System.Collections.Generic;

namespace ZalbeVik.Module.ViewModels
{
    public static class ConstantViewModelFactory
    {
        public static ConstantViewModel Create(UnitViewModel unitViewModel, Editor editor, Communicator commDevice,
                                    GenericTag tag, CustomTemplProperty templProperty, object connProperty)
        {
            PropertyEdititedView viewType = PropertyEdititedView.Simple;
            bool readOnly = editor.CheckReadOnlyProperty(templProperty);
            // A read-only property number 1 stays Simple and so gets the text view model.
            if (templProperty.Num == 1)
                viewType = (readOnly) ? PropertyEdititedView.Simple : PropertyEdititedView.List;
            else
            {
                ViewCtrlItem viewCtrl = editor.DBService.GetPropertyViewCtrl(templProperty);
                if (viewCtrl != null)
                {
                    // The Has* results are only tested against null. The first match wins, so a
                    // control with both an enum and a bit mask gives a list.
                    if (viewCtrl.HasEnum() != null)
                        viewType = PropertyEdititedView.List;
                    else if (viewCtrl.HasBitMask() != null)
                        viewType = PropertyEdititedView.CheckList;
                    else if (viewCtrl.HasFileRefCmdItem() != null)
                        viewType = PropertyEdititedView.FileName;
                }

                if (viewType == PropertyEdititedView.Simple)
                {
                    // The cast assumes every property other than number 1 is a TemplConstant; any
                    // other type throws InvalidCastException here.
                    if (((TemplConstant)templProperty).ConstantType is TemplBoolConst || ((TemplConstant)templProperty).ConstantType is TemplValueTypeConst)
                        viewType = PropertyEdititedView.List;
                }
            }
            // Simple, and any other view type, falls through to the text view model.
            switch (viewType)
            {
                case PropertyEdititedView.List:
                    return new ListConstantViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
                case PropertyEdititedView.CheckList:
                    return new CheckListConstantViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
                case PropertyEdititedView.FileName:
                    return new FileNameConstantViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
                default:
                    return new TextConstantViewModel(unitViewModel, editor, commDevice, tag, templProperty, connProperty);
            }
        }
    }

}
