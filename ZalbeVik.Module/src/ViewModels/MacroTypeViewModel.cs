/*
 * Keeps a list of the module's macro-tag types, rebuilt from the editor and sorted with
 * TemplMacroTagUserComparer, and follows the editor's selection. Selecting a unit or a single
 * shape whose tag is a macro tag selects the list item with the same user type number. Four
 * commands delegate to the module. Open and info need a selected item, and delete also needs the
 * module to report the selected type as unused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using ZalbeVik.Reactive;
using IxmeDex.DbAccess;
using ZalbeVik.Module.Models;
using ReactiveUI;
using Drawio;

namespace ZalbeVik.Module.ViewModels
{
    public class MacroTypeViewModel : ViewModel
    {
        private readonly Models.Editor editor;
        private readonly Module module;

		/// <summary>
		/// Each command is created lazily on first read and then reused.
		/// </summary>
		private ReactiveCommand<Unit, Unit> createMacroTemplateCommand;
		private ReactiveCommand<Unit, Unit> openMacroTemplateCommand;
		private ReactiveCommand<Unit, Unit> deleteMacroTemplateCommand;
		private ReactiveCommand<Unit, Unit> infoMacroTemplateCommand;
        private MacroTypeItemViewModel selectedMacroType;

        public ObservableCollection<MacroTypeItemViewModel> MacroTypes { get; } = new ObservableCollection<MacroTypeItemViewModel>();

        public MacroTypeViewModel(Module module, Editor editor)
        {
            this.module = module ?? throw new ArgumentNullException(nameof(module));
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));

            editor.OnSelectedUnit += DoSelectedUnit;
            editor.OnSelected += DoSelectedShape;
            UpdateMacroTypesList();
        }

        public ReactiveCommand<Unit, Unit> CreateMacroTemplateCommand => 
			createMacroTemplateCommand ?? (createMacroTemplateCommand = ReactiveCommand.Create(() => 
			{
                module.CreateMacroTemplate();
			}));

        /// <summary>
        /// The can-execute stream watches IsTrue of a PropertyBool built over this view model with
        /// the selection predicate.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OpenMacroTemplateCommand => 
			openMacroTemplateCommand ?? (openMacroTemplateCommand = ReactiveCommand.Create(() => 
			{
                module.OpenModMacroTemplate();
			},new PropertyBool(this, a => SelectedMacroType != null).WhenAnyValue(x => x.IsTrue)));

        /// <summary>
        /// Delete can execute only for a selected type that the module reports as not in use.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DeleteMacroTemplateCommand => 
			deleteMacroTemplateCommand ?? (deleteMacroTemplateCommand = ReactiveCommand.Create(() => 
			{
                module.DeleteMacroTemplate();
			},new PropertyBool(this, a => SelectedMacroType != null && !module.IsMacroTypeUsed(SelectedMacroType.MacroType)).WhenAnyValue(x => x.IsTrue)));

        public ReactiveCommand<Unit, Unit> InfoMacroTemplateCommand => 
			infoMacroTemplateCommand ?? (infoMacroTemplateCommand = ReactiveCommand.Create(() => 
			{
                module.InfoMacroTemplate();
			},new PropertyBool(this, a => SelectedMacroType != null).WhenAnyValue(x => x.IsTrue)));



        /// <summary>
        /// Clears and refills the collection. The list from the editor is sorted in place before
        /// each entry is wrapped together with the module.
        /// </summary>
        public void UpdateMacroTypesList()
        {
            MacroTypes.Clear();
            List<TemplMacroTagType> list = editor.GetMacroTagTypes();
            list.Sort(new TemplMacroTagUserComparer());
            foreach (TemplMacroTagType item in list)
            {
                MacroTypes.Add(new MacroTypeItemViewModel(item, module));
            }
        }

        public MacroTypeItemViewModel SelectedMacroType
        {
            get
            {
                return selectedMacroType;
            }
            // Notifies on every assignment, even of the same item.
            set
            {
                selectedMacroType = value;
                OnPropertyChanged(nameof(SelectedMacroType));
            }
        }

        /// <summary>
        /// Matches MacroTypeUserNum against the type's UserType. When no item matches, the current
        /// selection is kept.
        /// </summary>
        public void ShowMacroType(TemplMacroTagType macroTagType)
        {
            MacroTypeItemViewModel macroTypeItemViewModel = MacroTypes.FirstOrDefault((a) => a.MacroTypeUserNum == macroTagType.UserType);
            if (macroTypeItemViewModel != null)
            {
                SelectedMacroType = macroTypeItemViewModel;
            }
        }

        /// <summary>
        /// Refreshes only the matching item's view; with no match, nothing happens.
        /// </summary>
        public void UpdateMacroType(TemplMacroTagType macroTagType)
        {
            MacroTypeItemViewModel macroTypeItemViewModel = MacroTypes.FirstOrDefault((a) => a.MacroTypeUserNum == macroTagType.UserType);
            if (macroTypeItemViewModel != null)
            {
                macroTypeItemViewModel.UpdateView();
            }
        }

        /// <summary>
        /// Follows only a selected tag whose unit type number is the macro-tag type. Other
        /// selections leave the list selection as it is.
        /// </summary>
        private void DoSelectedUnit(object sender, SelectedUnitEventArgs e)
        {
            if(e.SelectedTag != null && e.SelectedTag.UnitType.Num == (ushort)TagType.MacroTag)
            {
                ShowMacroType(e.SelectedTag.UnitType as TemplMacroTagType);
            }
        }

        private void DoSelectedShape(object sender, EventArgs e)
        {
            // Requires exactly one selected shape whose data is a GenericTag of macro-tag type.
            // The pattern variables carry the tag into the call.
            if (editor.Selected.Count() == 1 && editor.Selected.First() != null &&
                editor.Selected.First().Data is object data && 
                data is GenericTag tag && tag.UnitType.Num == (ushort)TagType.MacroTag)
            {
                ShowMacroType(tag.UnitType as TemplMacroTagType);
            }
        }
    }
}
