/*
 * Turns each edit of a logic chain's data into a command object by handing the editor, its
 * DBService and the caller's arguments to that command's constructor. Most methods are one-line
 * pass-throughs. SetDefaultsForTag reads the template defaults once and returns create commands
 * for a new block's constants, characters and parameters. UpdateParameter returns null when Equals
 * finds the value unchanged, so its callers must handle null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drawio;
using IxmeDex.DbAccess;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Builds the undoable commands on the project data for an editor: each method hands its
    /// arguments with the editor's DatabaseService to the command.
    /// </summary>
    public static class DatabaseCmdCreator
    {
        /// <summary>
        /// Returns the concrete command type, as CreateAssociation does. These are the two methods
        /// whose handler defaults to null.
        /// </summary>
        public static CreateTagCommand CreateTag(Editor editor, LogicChain chain, string title, Shape shape, TemplTagType tagType, ushort order,
            EventHandler<CommandShapeEventArgs> handler = null)
            => new CreateTagCommand(editor, editor.DBService, chain, title, shape, tagType, order, handler);

        /// <summary>
        /// The template's default values for the constants, characters and parameters of a new
        /// block. Constant 1 of a Task (its task number) is left to the caller; a parameter whose
        /// access class a constant selects takes the class of that constant's default.
        /// </summary>
        public static IEnumerable<Command> SetDefaultsForTag(Editor editor, LogicChain chain, string title, GenericTag tag)
        {
            var type = tag.UnitType;
            // Defaults with a null or empty value are dropped once here. DefaultOf then gives null
            // both for a property with no default and for one whose default is empty, and each
            // loop below treats null as nothing to create.
            var defaults = editor.DBService.Data.Template.Defaults.Where(d => !string.IsNullOrEmpty(d.Value)).ToList();
            // Finds the first default owned by the given template property. If several defaults
            // share an owner, the first in the template's list wins.
            string DefaultOf(CustomTemplProperty templ) => defaults.FirstOrDefault(d => templ.Equals(d.OwnerTempl))?.Value;

            var commands = new List<Command>();
            // One try spans all three loops, so a failed conversion ends the rest of the work,
            // later loops included. The commands already in the list are still returned.
            try
            {
                foreach (var templ in type.TemplConstants)
                {
                    string value = DefaultOf(templ);
                    // Example: for a block whose type number equals TaskTag, constant 1 is skipped
                    // even when it has a template default, while constant 2 with a default is
                    // created. For other block types, constant 1 is created like the rest.
                    if (value != null && !(templ.Num == 1 && type.Num == (ushort)TagType.TaskTag))
                        commands.Add(CreateConstant(editor, chain, title, tag, templ, new ConstantValue(value, templ.ConstantType.ConstantType), null));
                }

                foreach (var templ in type.TemplCharacters)
                {
                    string value = DefaultOf(templ);
                    if (value != null)
                        commands.Add(CreateCharacter(editor, chain, title, tag, templ, value, null));
                }

                foreach (var templ in type.TemplParams)
                {
                    string value = DefaultOf(templ);
                    // A parameter with no usable default gets no command at all.
                    if (value == null)
                        continue;
                    var valueType = templ.ParamType.ValueType;
                    // When a constant selects the type, that constant's default decides it. A
                    // default of "2" gives (ValueTypes)2, and no default gives the enum's zero
                    // value. A default of "abc" or "300" makes Convert.ToByte throw
                    // FormatException or OverflowException, which ends in the catch below.
                    if (templ.ParamType.TypeConst != null)
                    {
                        string typeValue = DefaultOf(templ.ParamType.TypeConst);
                        valueType = typeValue == null ? default(ValueTypes) : (ValueTypes)Convert.ToByte(typeValue);
                    }
                    commands.Add(CreateParameter(editor, chain, title, tag, templ, new DataValue(value, valueType), null));
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                // Only the message is logged, and nothing at all when LogService is null. The
                // exception does not reach the caller.
                editor.LogService?.Error(editor, e.Message);
            }

            // The list may be empty, or shorter than the template's lists when defaults were
            // missing or a conversion failed.
            return commands;
        }

        /// <summary>
        /// Constants carry a ConstantValue, parameters a DataValue and characters a plain object.
        /// The create methods take the template item, while the update and delete methods take the
        /// existing project item.
        /// </summary>
        public static Command CreateConstant(Editor editor, LogicChain chain, string title, GenericTag tag, TemplConstant templ, ConstantValue value,
            EventHandler<CommandPropertyEventArgs> handler)
            => new CreateConstantCommand(editor, editor.DBService, chain, title, tag, templ, value, handler);

        public static Command UpdateConstant(Editor editor, LogicChain chain, string title, Constant constant, ConstantValue value,
            EventHandler<CommandPropertyEventArgs> handler)
            => new UpdateConstantCommand(editor, editor.DBService, chain, title, constant, value, handler);

        public static Command DeleteConstant(Editor editor, LogicChain chain, string title, Constant constant, EventHandler<CommandPropertyEventArgs> handler)
            => new DeleteConstantCommand(editor, editor.DBService, chain, title, constant, handler);

        public static Command CreateCharacter(Editor editor, LogicChain chain, string title, GenericTag tag, TemplCharacter templ, object value,
            EventHandler<CommandPropertyEventArgs> handler)
            => new CreateCharacterCommand(editor, editor.DBService, chain, title, tag, templ, value, handler);

        public static Command UpdateCharacter(Editor editor, LogicChain chain, string title, Character character, object value,
            EventHandler<CommandPropertyEventArgs> handler)
            => new UpdateCharacterCommand(editor, editor.DBService, chain, title, character, value, handler);

        public static Command DeleteCharacter(Editor editor, LogicChain chain, string title, Character character, EventHandler<CommandPropertyEventArgs> handler)
            => new DeleteCharacterCommand(editor, editor.DBService, chain, title, character, handler);

        public static Command CreateParameter(Editor editor, LogicChain chain, string title, GenericTag tag, TemplParam templ, DataValue value,
            EventHandler<CommandPropertyEventArgs> handler)
            => new CreateParameterCommand(editor, editor.DBService, chain, title, tag, templ, value, handler);

        /// <summary>
        /// Null when the parameter already holds the value: nothing to do.
        /// </summary>
        public static Command UpdateParameter(Editor editor, LogicChain chain, string title, Parameter parameter, DataValue value,
            EventHandler<CommandPropertyEventArgs> handler)
            => Equals(parameter.Value, value) ? null : new UpdateParameterCommand(editor, editor.DBService, chain, title, parameter, value, handler);

        public static Command DeleteParameter(Editor editor, LogicChain chain, string title, Parameter parameter, EventHandler<CommandPropertyEventArgs> handler)
            => new DeleteParameterCommand(editor, editor.DBService, chain, title, parameter, handler);

        public static CreateAssociationCommand CreateAssociation(Editor editor, LogicChain chain, string title, GenericTag source, TemplOutput srcOut,
            GenericTag destination, TemplInput dstIn, EventHandler<CommandAssociationEventArgs> handler = null)
            => new CreateAssociationCommand(editor, editor.DBService, chain, title, source, srcOut, destination, dstIn, handler);

        /// <summary>
        /// Tags and links are deleted through their diagram shape rather than their data item,
        /// unlike constants, characters and parameters.
        /// </summary>
        public static Command DeleteTag(Editor editor, LogicChain chain, string title, Shape shape, EventHandler<CommandShapeEventArgs> handler)
            => new DeleteTagCommand(editor, editor.DBService, chain, title, shape, handler);

        public static Command DeleteAssociation(Editor editor, LogicChain chain, string title, Shape shape, EventHandler<CommandShapeEventArgs> handler)
            => new DeleteAssociationCommand(editor, editor.DBService, chain, title, shape, handler);

        /// <summary>
        /// The mask and flags are the raw ushort and byte values, the same widths
        /// ProjectConfiguration.Write uses for a link.
        /// </summary>
        public static Command ChangeQualityMask(Editor editor, LogicChain chain, string title, Association association, ushort qualityMask,
            EventHandler<CommandAssociationEventArgs> handler)
            => new ChangeQualityMaskCommand(editor, editor.DBService, chain, title, association, qualityMask, handler);

        public static Command ChangePrepFlags(Editor editor, LogicChain chain, string title, Association association, byte prepFlags,
            EventHandler<CommandAssociationEventArgs> handler)
            => new ChangePrepFlagsCommand(editor, editor.DBService, chain, title, association, prepFlags, handler);

        public static Command ChangeTagOrder(Editor editor, LogicChain chain, string title, GenericTag tag, ushort order,
            EventHandler<CommandChangeTagOrderEventArgs> handler)
            => new ChangeTagOrderCommand(editor, editor.DBService, chain, title, tag, order, handler);
    }
}
