/*
 * Static factories that build the macro-template commands, each passing its arguments as given to
 * the matching command constructor and adding no checks or state of its own.
 */
using IxmeDex.DbAccess;
using System;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Builds the undoable commands for macro templates. Create and delete both take the add and
    /// the delete handler, because undoing one operation raises the other's event.
    /// </summary>
    public static class MacroTemplCmdCreator
    {
        /// <summary>
        /// Unlike delete, create takes no template type, so the command receives only the module,
        /// the database service, the title and both handlers.
        /// </summary>
        public static CreateMacroTemplCommand CreateMacroTempl(
            Module mainModule,
            DatabaseService databaseService,
            string cmdTittle,
            EventHandler<MacroDocumentEventArgs> handlerAddMacroDocum,
            EventHandler<MacroDocumentEventArgs> handlerDelMacroDocum)
        {
            return new CreateMacroTemplCommand(mainModule, databaseService, cmdTittle, handlerAddMacroDocum, handlerDelMacroDocum);
        }

        public static DeleteMacroTemplCommand DeleteMacroTempl(
            Module mainModule,
            TemplMacroTagType templMacroTagType,
            DatabaseService databaseService,
            string cmdTittle,
            EventHandler<MacroDocumentEventArgs> handlerAddMacroDocum,
            EventHandler<MacroDocumentEventArgs> handlerDelMacroDocum)
        {
            // The template type goes to the constructor before the database service, matching this
            // method's parameter order.
            return new DeleteMacroTemplCommand(mainModule, templMacroTagType, databaseService, cmdTittle, handlerAddMacroDocum, handlerDelMacroDocum);
        }

        /// <summary>
        /// Label changes take only the module and no database service, unlike create and delete.
        /// </summary>
        public static ChangeLabelMacroTemplCommand ChangeLabelMacroType(
            Module mainModule,
            TemplMacroTagType macroTagType,
            string newLabel,
            string cmdTittle,
            EventHandler<MacroTypeLabelEventArgs> handler)
        {
            // A null or empty newLabel reaches the command as given, since nothing here checks it.
            return new ChangeLabelMacroTemplCommand(mainModule, macroTagType, newLabel, cmdTittle, handler);
        }

        public static ChangeNameMacroTemplCommand ChangeNameMacroType(
            Module mainModule,
            TemplMacroTagType macroTagType,
            string newName,
            string cmdTittle,
            EventHandler<MacroTypeNameEventArgs> handler)
        {
            // The name change likewise passes newName unchecked.
            return new ChangeNameMacroTemplCommand(mainModule, macroTagType, newName, cmdTittle, handler);
        }

    }
}
