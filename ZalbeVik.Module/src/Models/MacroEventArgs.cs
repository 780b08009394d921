/*
 * Event argument types for macro events. MacroDocumentEventArgs pairs a macro type with a module.
 * The other two pair a macro type with an executed flag and share the same layout.
 */
using IxmeDex.DbAccess;
using System;

namespace ZalbeVik.Module.Models
{
    public class MacroDocumentEventArgs : EventArgs
    {
        public MacroDocumentEventArgs(TemplMacroTagType macroType, Module macroModule)
        {
            // A null macroType throws ArgumentNullException, while a null macroModule is stored as
            // given.
            MacroType = macroType ?? throw new ArgumentNullException(nameof(macroType));
            MacroModule = macroModule;
        }

        public Module MacroModule { get; }

        public TemplMacroTagType MacroType { get; }
    }

    public class MacroTypeLabelEventArgs : EventArgs
    {
        public MacroTypeLabelEventArgs(TemplMacroTagType macroType, bool executed)
        {
            // Unlike MacroDocumentEventArgs, no null check is made on the macro type.
            MacroType = macroType;
            Executed = executed;
        }

        public TemplMacroTagType MacroType { get; }
        public bool Executed { get; }
    }

    public class MacroTypeNameEventArgs : EventArgs
    {
        public MacroTypeNameEventArgs(TemplMacroTagType macroType, bool executed)
        {
            MacroType = macroType;
            Executed = executed;
        }

        public TemplMacroTagType MacroType { get; }
        public bool Executed { get; }
    }
}
