namespace ZalbeVik.Module.ViewModels
{
    using System;

    using IxmeDex.DbAccess;

    using ZalbeVik.Reactive;

    using ReactiveUI;

    /// <summary>
    /// Editable row for one macro template. Renames go through the module, and the row reads label
    /// and name live from the tag type.
    /// </summary>
    public class MacroTypeItemViewModel : ViewModel
    {
        public byte MacroTypeUserNum => this.macroTagType.UserType;

        public TemplMacroTagType MacroType => this.macroTagType;

        public string MacroTypeLabel
        {
            get => this.macroTagType.Label;
            set
            {
                // A null value throws when Trim is called on it.
                string newLabel = value.Trim();
                if (string.IsNullOrEmpty(newLabel) || this.macroTagType.Label.Equals(newLabel))
                {
                    // An empty or unchanged value is rejected by raising a change for the old
                    // label, so the bound editor goes back to the stored text.
                    this.OnPropertyChanged("MacroTypeLabel");
                    return;
                }

                // No change is raised here; the new text shows only after UpdateView or another
                // property-change notice.
                this.module.RenameMacroTemplateLabel(this.macroTagType, newLabel);
            }
        }
        
        public string MacroTypeName
        {
            get => this.macroTagType.Name;
            set
            {
                string newName = value.Trim();
                if (string.IsNullOrEmpty(newName) || this.macroTagType.Name.Equals(newName))
                {
                    this.OnPropertyChanged("MacroTypeName");
                    return;
                }
                
                this.module.RenameMacroTemplateName(this.macroTagType, newName);
            }
        }

        /// <summary>
        /// Lets the owner refresh the row after a rename made through the module.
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
