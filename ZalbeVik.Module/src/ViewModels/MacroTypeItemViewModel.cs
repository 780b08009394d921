/*
 * Wraps one macro template type as an editable row: its label and name are read from the type, and
 * edits are passed to the module as renames. Edits are trimmed, and an empty or unchanged value
 * renames nothing; either way a change is posted so the view shows the stored text again.
 */
namespace ZalbeVik.Module.ViewModels
{
    using System;

    using IxmeDex.DbAccess;

    using ZalbeVik.Reactive;

    using ReactiveUI;

    public class MacroTypeItemViewModel : ViewModel
    {
        public byte MacroTypeUserNum => this.macroTagType.UserType;

        public TemplMacroTagType MacroType => this.macroTagType;

        /// <summary>
        /// While the base reports a reset for this property, the getter gives null. For example,
        /// with the label "Pump", typing " Pump " trims to the same text, so nothing is renamed.
        /// </summary>
        public string MacroTypeLabel
        {
            get => this.IsResetting("MacroTypeLabel") ? null : this.macroTagType.Label;
            set
            {
                string newLabel = value.Trim();
                if (string.IsNullOrEmpty(newLabel) || this.macroTagType.Label.Equals(newLabel))
                {
                    this.PostPropertyChanged("MacroTypeLabel");
                    return;
                }

                // A refused rename keeps the stored label, which the posted change shows again.
                this.module.RenameMacroTemplateLabel(this.macroTagType, newLabel);
                this.PostPropertyChanged("MacroTypeLabel");
            }
        }
        
        public string MacroTypeName
        {
            get => this.IsResetting("MacroTypeName") ? null : this.macroTagType.Name;
            set
            {
                string newName = value.Trim();
                if (string.IsNullOrEmpty(newName) || this.macroTagType.Name.Equals(newName))
                {
                    this.PostPropertyChanged("MacroTypeName");
                    return;
                }
                
                this.module.RenameMacroTemplateName(this.macroTagType, newName);
                this.PostPropertyChanged("MacroTypeName");
            }
        }

        /// <summary>
        /// Raises immediate notifications for both texts, so the row reads them again from the
        /// type.
        /// </summary>
        public void UpdateView()
        {
            this.OnPropertyChanged("MacroTypeLabel");
            this.OnPropertyChanged("MacroTypeName");
        }

        public MacroTypeItemViewModel(TemplMacroTagType macroTagType, Module module)
        {
            this.macroTagType = macroTagType ?? throw new ArgumentNullException(nameof(macroTagType));
            this.module = module ?? throw new ArgumentNullException(nameof(module));
        }

        private readonly Module module;

        private readonly TemplMacroTagType macroTagType;
    }
}
