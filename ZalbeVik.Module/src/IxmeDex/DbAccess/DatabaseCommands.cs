/*
 * Undoable edits to one logic chain, each one object that the drawing editor's history runs
 * forward with Execute and back with Cancel. Each command checks its arguments and stores what it
 * will change when it is built. It applies the change to the chain's lists or to objects already
 * in them, and on Cancel it puts back the saved state. After each step it calls an optional
 * handler with the editor as sender and Executed true or false, so views can follow. Create
 * commands take identifiers only when executed, and the generic property commands leave each
 * concrete subclass to pick the chain list and ID generator.
 */
namespace IxmeDex.DbAccess
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Drawio;
    using Drawio.Commands;

    /// <summary>
    /// Sent by block creation and link deletion. CurrentShape is the bound shape and can be null
    /// when a block was created without one.
    /// </summary>
    public class CommandShapeEventArgs : EventArgs
    {
        public CommandShapeEventArgs(Shape currentShape, bool executed)
        {
            CurrentShape = currentShape;
            Executed = executed;
        }

        public Shape CurrentShape { get; }

        /// <summary>
        /// True after Execute, false after Cancel.
        /// </summary>
        public bool Executed { get; }
    }

    /// <summary>
    /// Sent by link creation and by the prep-flag and quality-mask changes, always with the link
    /// object itself.
    /// </summary>
    public class CommandAssociationEventArgs : EventArgs
    {
        public CommandAssociationEventArgs(Association association, bool executed)
        {
            CurrentAssociation = association;
            Executed = executed;
        }

        public Association CurrentAssociation { get; }

        public bool Executed { get; }
    }

    /// <summary>
    /// A property of a block after a command: Property is what the chain now holds (null when
    /// nothing).
    /// </summary>
    public class CommandPropertyEventArgs : EventArgs
    {
        public CommandPropertyEventArgs(GenericTag tag, CustomTemplProperty templProperty, object property, bool executed)
        {
            Tag = tag;
            TemplProperty = templProperty;
            Property = property;
            Executed = executed;
        }

        public GenericTag Tag { get; }

        public CustomTemplProperty TemplProperty { get; }

        public object Property { get; }

        public bool Executed { get; }
    }

    /// <summary>
    /// Only the moved block is reported, although blocks between its old and new place also had
    /// their Order changed.
    /// </summary>
    public class CommandChangeTagOrderEventArgs : EventArgs
    {
        public CommandChangeTagOrderEventArgs(GenericTag tag, bool executed)
        {
            Tag = tag;
            Executed = executed;
        }

        public GenericTag Tag { get; }

        public bool Executed { get; }
    }

    /// <summary>
    /// Owner is whatever the composite was built with and is null when the short constructor was
    /// used.
    /// </summary>
    public class CommandDatabaseCompositeEventArgs : EventArgs
    {
        public CommandDatabaseCompositeEventArgs(object owner, bool executed)
        {
            Owner = owner;
            Executed = executed;
        }

        public object Owner { get; }

        public bool Executed { get; }
    }

    /// <summary>
    /// An undoable change of the project data in one logic chain.
    /// </summary>
    public abstract class DatabaseCommand : Command
    {
        /// <summary>
        /// Source of fresh identifiers for logicChain.
        /// </summary>
        protected readonly DatabaseService databaseService;

        /// <summary>
        /// The only chain a command reads or edits; IDs are generated against this chain's lists.
        /// </summary>
        protected readonly LogicChain logicChain;

        /// <summary>
        /// Returned as Title for the history; it is not checked and may be null.
        /// </summary>
        private readonly string cmdTittle;

        /// <summary>
        /// A null service or chain throws here, so every subclass can use both without checks.
        /// </summary>
        protected DatabaseCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle)
            : base(editor)
        {
            this.databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
            this.logicChain = logicChain ?? throw new ArgumentNullException(nameof(logicChain));
            this.cmdTittle = cmdTittle;
        }

        public override string Title => cmdTittle;
    }

    /// <summary>
    /// Several commands as one step of the history (done in order, undone in reverse); the
    /// handler hears of both with the owner (the shape or link the step is about).
    /// </summary>
    public class DatabaseCompositeCommand : CompositeCommand
    {
        private readonly object owner;

        private readonly EventHandler<CommandDatabaseCompositeEventArgs> handler;

        /// <summary>
        /// No owner and no handler, so Execute and Cancel notify nobody.
        /// </summary>
        public DatabaseCompositeCommand(DrawingEditor editor, string cmdTittle, params Command[] commands)
            : this(editor, cmdTittle, null, null, commands)
        {
        }

        public DatabaseCompositeCommand(DrawingEditor editor, string cmdTittle, object owner, EventHandler<CommandDatabaseCompositeEventArgs> handler, params Command[] commands)
            : base(editor, cmdTittle, commands)
        {
            this.owner = owner;
            this.handler = handler;
        }

        /// <summary>
        /// The handler runs only after base.Execute returns, so the listener sees the state left by
        /// the inner commands.
        /// </summary>
        protected override void Execute()
        {
            base.Execute();
            handler?.Invoke(editor, new CommandDatabaseCompositeEventArgs(owner, true));
        }

        /// <summary>
        /// Likewise notified only after the inner commands are undone.
        /// </summary>
        protected override void Cancel()
        {
            base.Cancel();
            handler?.Invoke(editor, new CommandDatabaseCompositeEventArgs(owner, false));
        }
    }

    /// <summary>
    /// Adds a block of a type to the chain and binds it to a shape. Order 0 puts it after the last
    /// block; its identifier is taken when it is first added.
    /// </summary>
    public class CreateTagCommand : DatabaseCommand
    {
        /// <summary>
        /// May be null; the block is then created without binding any shape.
        /// </summary>
        private readonly Shape bindingShape;

        /// <summary>
        /// The order asked for; 0 means "append", resolved in Execute against the chain as it is
        /// then.
        /// </summary>
        private readonly ushort order;

        private readonly EventHandler<CommandShapeEventArgs> handler;

        /// <summary>
        /// The generated ID is thrown away; CurrentTag keeps ID 0 until Execute. The ID check runs
        /// before the null check of tagType.
        /// </summary>
        public CreateTagCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Shape shape, TemplTagType tagType, ushort order, EventHandler<CommandShapeEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            bindingShape = shape;
            this.order = order;
            this.handler = handler;
            // Fails here, before the command is pushed, when no identifier is left.
            databaseService.GenerateTagID(logicChain);
            CurrentTag = new GenericTag { UnitType = tagType ?? throw new ArgumentNullException(nameof(tagType)), Order = order };
        }

        public GenericTag CurrentTag { get; }

        /// <summary>
        /// The same object as CurrentTag, under a second name.
        /// </summary>
        public GenericTag WorkingTag => CurrentTag;

        /// <summary>
        /// A new ID is taken when the block has none yet (first run) or when another block took its
        /// ID after a Cancel. Otherwise a redo keeps the ID the block had. For example, a block
        /// gets ID 7, is undone, block 7 is taken by another create, and on redo it gets a fresh
        /// ID.
        /// </summary>
        protected override void Execute()
        {
            if (CurrentTag.ID == 0 || logicChain.Tags.Any(a => a.ID == CurrentTag.ID))
                CurrentTag.ID = databaseService.GenerateTagID(logicChain);
            // Example: orders 1, 2 and 5 give the new block 6, and an empty chain gives 1. No
            // other block is shifted, here or for a given order.
            if (order == 0)
                CurrentTag.Order = (ushort)(logicChain.Tags.Count == 0 ? 1 : logicChain.Tags.Max(a => a.Order) + 1);
            // The list position is not the execution order; only Order says where the block runs.
            logicChain.Tags.Add(CurrentTag);
            if (bindingShape != null)
                bindingShape.Data = CurrentTag;
            handler?.Invoke(editor, new CommandShapeEventArgs(bindingShape, true));
        }

        /// <summary>
        /// The shape is cleared only while it still holds this block, so a shape rebound in the
        /// meantime keeps its data. The block keeps its ID for a later redo.
        /// </summary>
        protected override void Cancel()
        {
            logicChain.Tags.Remove(CurrentTag);
            if (bindingShape != null && CurrentTag.Equals(bindingShape.Data))
                bindingShape.Data = null;
            handler?.Invoke(editor, new CommandShapeEventArgs(bindingShape, false));
        }
    }

    /// <summary>
    /// Moves a block to another place in the execution order; the blocks in between shift by one.
    /// </summary>
    public class ChangeTagOrderCommand : DatabaseCommand
    {
        private readonly GenericTag tag;

        private readonly ushort newOrder;

        private readonly EventHandler<CommandChangeTagOrderEventArgs> handler;

        /// <summary>
        /// Snapshot of every block's Order taken by the last Execute; Cancel writes it back.
        /// </summary>
        private readonly Dictionary<GenericTag, ushort> saveOrders = new Dictionary<GenericTag, ushort>();

        public ChangeTagOrderCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, GenericTag tag, ushort newOrder, EventHandler<CommandChangeTagOrderEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.tag = tag ?? throw new ArgumentNullException(nameof(tag));
            this.newOrder = newOrder;
            this.handler = handler;
        }

        /// <summary>
        /// Example: orders 1 to 5, moving the block at 4 to 2 turns 2 and 3 into 3 and 4. Moving
        /// the block at 2 to 4 turns 3 and 4 into 2 and 3. The moved block takes newOrder.
        /// </summary>
        protected override void Execute()
        {
            // Cleared so that a redo takes the snapshot from the current state and not from an
            // older run.
            saveOrders.Clear();
            ushort oldOrder = tag.Order;
            foreach (var item in logicChain.Tags)
            {
                // Saved before the skip so that the moved block's old order is restored on Cancel
                // too.
                saveOrders[item] = item.Order;
                if (item.Equals(tag))
                    continue;
                // Moving up (to a smaller order) pushes the blocks in between down, and back.
                if (newOrder < oldOrder && item.Order >= newOrder && item.Order < oldOrder)
                    item.Order++;
                else if (newOrder > oldOrder && item.Order > oldOrder && item.Order <= newOrder)
                    item.Order--;
            }
            // When newOrder equals the old order neither branch matches, and only this assignment
            // runs.
            tag.Order = newOrder;
            handler?.Invoke(editor, new CommandChangeTagOrderEventArgs(tag, true));
        }

        /// <summary>
        /// Only blocks present at the last Execute are in the snapshot; a block added later keeps
        /// its order.
        /// </summary>
        protected override void Cancel()
        {
            foreach (var item in saveOrders)
                item.Key.Order = item.Value;
            handler?.Invoke(editor, new CommandChangeTagOrderEventArgs(tag, false));
        }
    }

    /// <summary>
    /// Sets a property of a block. A property the block already holds for that template gets the
    /// new value instead (and it back on Cancel).
    /// </summary>
    public abstract class CreatePropertyCommand<TProp, TTempl, TValue> : DatabaseCommand
        where TProp : TagProperty<TTempl, TValue>, new()
        where TTempl : CustomTemplProperty
    {
        private readonly GenericTag tag;

        private readonly TTempl templ;

        private readonly TValue value;

        private readonly EventHandler<CommandPropertyEventArgs> handler;

        /// <summary>
        /// Set by each Execute; null means Current was added, not an existing property changed.
        /// </summary>
        private TProp existing;

        /// <summary>
        /// The value the existing property had before Execute, written back by Cancel.
        /// </summary>
        private TValue saveValue;

        /// <summary>
        /// Current is built once here; a redo adds the same object again, so references to it stay
        /// valid.
        /// </summary>
        protected CreatePropertyCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, GenericTag tag, TTempl templ, TValue value, EventHandler<CommandPropertyEventArgs> handler)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.tag = tag ?? throw new ArgumentNullException(nameof(tag));
            this.templ = templ ?? throw new ArgumentNullException(nameof(templ));
            this.value = value;
            this.handler = handler;
            Current = new TProp { Tag = tag, TemplProperty = templ, Value = value };
        }

        protected TProp Current { get; }

        /// <summary>
        /// The chain's list of such properties.
        /// </summary>
        protected abstract List<TProp> Items { get; }

        protected abstract ushort GenerateID();

        /// <summary>
        /// The lookup compares block and template with Equals. A hit gets the new value in place
        /// and its old one saved, and the list is left as it is. A miss adds Current.
        /// </summary>
        protected override void Execute()
        {
            existing = Items.Find(a => a.Tag.Equals(tag) && a.TemplProperty.Equals(templ));
            TProp result;
            if (existing != null)
            {
                saveValue = existing.Value;
                existing.Value = value;
                result = existing;
            }
            else
            {
                // Same ID rule as blocks: take one on first run or when the old ID is now used by
                // another item.
                if (Current.ID == 0 || Items.Any(a => a.ID == Current.ID))
                    Current.ID = GenerateID();
                Items.Add(Current);
                result = Current;
            }
            handler?.Invoke(editor, new CommandPropertyEventArgs(tag, templ, result, true));
        }

        /// <summary>
        /// The handler gets existing, which is null when Current was removed, so listeners see
        /// "nothing held".
        /// </summary>
        protected override void Cancel()
        {
            if (existing != null)
                existing.Value = saveValue;
            else
                Items.Remove(Current);
            handler?.Invoke(editor, new CommandPropertyEventArgs(tag, templ, existing, false));
        }
    }

    /// <summary>
    /// Changes the value of a given property object in place, without looking it up in the chain;
    /// name is only used as the argument name in the null exception.
    /// </summary>
    public abstract class UpdatePropertyCommand<TProp, TTempl, TValue> : DatabaseCommand
        where TProp : TagProperty<TTempl, TValue>
        where TTempl : CustomTemplProperty
    {
        private readonly TProp property;

        private readonly TValue value;

        private readonly EventHandler<CommandPropertyEventArgs> handler;

        private TValue saveValue;

        protected UpdatePropertyCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, TProp property, string name, TValue value, EventHandler<CommandPropertyEventArgs> handler)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.property = property ?? throw new ArgumentNullException(name);
            this.value = value;
            this.handler = handler;
        }

        protected override void Execute()
        {
            // Taken on each Execute, so a redo after other edits restores the value held just
            // before it.
            saveValue = property.Value;
            property.Value = value;
            handler?.Invoke(editor, new CommandPropertyEventArgs(property.Tag, property.TemplProperty, property, true));
        }

        protected override void Cancel()
        {
            property.Value = saveValue;
            handler?.Invoke(editor, new CommandPropertyEventArgs(property.Tag, property.TemplProperty, property, false));
        }
    }

    /// <summary>
    /// Removes a given property object from the chain list and puts it back on Cancel.
    /// </summary>
    public abstract class DeletePropertyCommand<TProp, TTempl, TValue> : DatabaseCommand
        where TProp : TagProperty<TTempl, TValue>
        where TTempl : CustomTemplProperty
    {
        private readonly TProp property;

        private readonly EventHandler<CommandPropertyEventArgs> handler;

        protected DeletePropertyCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, TProp property, string name, EventHandler<CommandPropertyEventArgs> handler)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.property = property ?? throw new ArgumentNullException(name);
            this.handler = handler;
        }

        /// <summary>
        /// The chain's list of such properties.
        /// </summary>
        protected abstract List<TProp> Items { get; }

        protected override void Execute()
        {
            // Property is null in the event because the chain no longer holds anything for that
            // template.
            Items.Remove(property);
            handler?.Invoke(editor, new CommandPropertyEventArgs(property.Tag, property.TemplProperty, null, true));
        }

        protected override void Cancel()
        {
            // Add appends, so a restored property may sit at another list position than before;
            // only membership is restored.
            Items.Add(property);
            handler?.Invoke(editor, new CommandPropertyEventArgs(property.Tag, property.TemplProperty, property, false));
        }
    }

    /// <summary>
    /// Sets a constant of a block, or changes the one it holds.
    /// </summary>
    public class CreateConstantCommand : CreatePropertyCommand<Constant, TemplConstant, ConstantValue>
    {
        public CreateConstantCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, GenericTag tag, TemplConstant templ, ConstantValue value, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, tag, templ, value, handler)
        {
        }

        public Constant CurrentConstant => Current;

        /// <summary>
        /// Constants live in the chain's Constants list with IDs from the constant generator.
        /// </summary>
        protected override List<Constant> Items => logicChain.Constants;

        protected override ushort GenerateID() => databaseService.GenerateConstantID(logicChain);
    }

    public class UpdateConstantCommand : UpdatePropertyCommand<Constant, TemplConstant, ConstantValue>
    {
        public UpdateConstantCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Constant constant, ConstantValue value, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, constant, nameof(constant), value, handler)
        {
        }
    }

    public class DeleteConstantCommand : DeletePropertyCommand<Constant, TemplConstant, ConstantValue>
    {
        public DeleteConstantCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Constant constant, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, constant, nameof(constant), handler)
        {
        }

        protected override List<Constant> Items => logicChain.Constants;
    }

    /// <summary>
    /// Sets a character (text) of a block, or changes the one it holds.
    /// </summary>
    public class CreateCharacterCommand : CreatePropertyCommand<Character, TemplCharacter, string>
    {
        /// <summary>
        /// The value is turned into text with the invariant culture, so a double 1.5 is stored as
        /// "1.5" on every locale.
        /// </summary>
        public CreateCharacterCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, GenericTag tag, TemplCharacter templ, object value, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, tag, templ, Convert.ToString(value, CultureInfo.InvariantCulture), handler)
        {
        }

        public Character CurrentCharacter => Current;

        /// <summary>
        /// Characters live in the chain's Characters list with IDs from the character generator.
        /// </summary>
        protected override List<Character> Items => logicChain.Characters;

        protected override ushort GenerateID() => databaseService.GenerateCharacterID(logicChain);
    }

    public class UpdateCharacterCommand : UpdatePropertyCommand<Character, TemplCharacter, string>
    {
        /// <summary>
        /// Same invariant-culture conversion as on creation, so both commands store the same text
        /// for one value.
        /// </summary>
        public UpdateCharacterCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Character character, object value, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, character, nameof(character), Convert.ToString(value, CultureInfo.InvariantCulture), handler)
        {
        }
    }

    public class DeleteCharacterCommand : DeletePropertyCommand<Character, TemplCharacter, string>
    {
        public DeleteCharacterCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Character character, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, character, nameof(character), handler)
        {
        }

        protected override List<Character> Items => logicChain.Characters;
    }

    /// <summary>
    /// Sets a parameter of a block, or changes the one it holds.
    /// </summary>
    public class CreateParameterCommand : CreatePropertyCommand<Parameter, TemplParam, DataValue>
    {
        public CreateParameterCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, GenericTag tag, TemplParam templ, DataValue value, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, tag, templ, value, handler)
        {
        }

        public Parameter CurrentParameter => Current;

        /// <summary>
        /// Parameters live in the chain's Parameters list with IDs from the parameter generator.
        /// </summary>
        protected override List<Parameter> Items => logicChain.Parameters;

        protected override ushort GenerateID() => databaseService.GenerateParameterID(logicChain);
    }

    public class UpdateParameterCommand : UpdatePropertyCommand<Parameter, TemplParam, DataValue>
    {
        public UpdateParameterCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Parameter parameter, DataValue value, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, parameter, nameof(parameter), value, handler)
        {
        }
    }

    public class DeleteParameterCommand : DeletePropertyCommand<Parameter, TemplParam, DataValue>
    {
        public DeleteParameterCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Parameter parameter, EventHandler<CommandPropertyEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle, parameter, nameof(parameter), handler)
        {
        }

        protected override List<Parameter> Items => logicChain.Parameters;
    }

    /// <summary>
    /// Links an output of one block to an input of another; the identifier is taken when the link
    /// is first added.
    /// </summary>
    public class CreateAssociationCommand : DatabaseCommand
    {
        private readonly EventHandler<CommandAssociationEventArgs> handler;

        /// <summary>
        /// As with blocks, the ID is only checked for here and taken in Execute. PrepFlags and
        /// QualityMask start at zero. The ID check runs before the null argument checks.
        /// </summary>
        public CreateAssociationCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, GenericTag source, TemplOutput srcOut, GenericTag destination, TemplInput dstIn, EventHandler<CommandAssociationEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.handler = handler;
            // Fails here, before the command is pushed, when no identifier is left.
            databaseService.GenerateAssociationID(logicChain);
            CurrentAssociation = new Association
            {
                Source = source ?? throw new ArgumentNullException(nameof(source)),
                SrcOut = srcOut ?? throw new ArgumentNullException(nameof(srcOut)),
                Destination = destination ?? throw new ArgumentNullException(nameof(destination)),
                DstIn = dstIn ?? throw new ArgumentNullException(nameof(dstIn)),
            };
        }

        public Association CurrentAssociation { get; }

        /// <summary>
        /// Same ID rule as blocks: take one on first run or when another link took the old ID.
        /// </summary>
        protected override void Execute()
        {
            if (CurrentAssociation.ID == 0 || logicChain.Associations.Any(a => a.ID == CurrentAssociation.ID))
                CurrentAssociation.ID = databaseService.GenerateAssociationID(logicChain);
            logicChain.Associations.Add(CurrentAssociation);
            handler?.Invoke(editor, new CommandAssociationEventArgs(CurrentAssociation, true));
        }

        /// <summary>
        /// The link keeps its ID, so a redo reuses it if still free.
        /// </summary>
        protected override void Cancel()
        {
            logicChain.Associations.Remove(CurrentAssociation);
            handler?.Invoke(editor, new CommandAssociationEventArgs(CurrentAssociation, false));
        }
    }

    /// <summary>
    /// Removes the link a connector shape carries.
    /// </summary>
    public class DeleteAssociationCommand : DatabaseCommand
    {
        private readonly Shape bindingShape;

        private readonly Association association;

        private readonly EventHandler<CommandShapeEventArgs> handler;

        /// <summary>
        /// Position the link had in the list before the last Execute; -1 when it was not found
        /// there.
        /// </summary>
        private int index = -1;

        /// <summary>
        /// The link is read from the shape's data once, here. Data of another type throws
        /// InvalidCastException, and null data gives a command that only notifies.
        /// </summary>
        public DeleteAssociationCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Shape shape, EventHandler<CommandShapeEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            bindingShape = shape ?? throw new ArgumentNullException(nameof(shape));
            association = (Association)shape.Data;
            this.handler = handler;
        }

        protected override void Execute()
        {
            if (association != null)
            {
                // Remembered before removal so Cancel can put the link back at the same place in
                // the list.
                index = logicChain.Associations.IndexOf(association);
                logicChain.Associations.Remove(association);
            }
            handler?.Invoke(editor, new CommandShapeEventArgs(bindingShape, true));
        }

        protected override void Cancel()
        {
            // Min clamps to the current length. Example: index 5 while the list now holds 3 links
            // puts the link at 3, the end. An index of -1 means it was not in the list, so nothing
            // is inserted.
            if (association != null && index >= 0)
                logicChain.Associations.Insert(Math.Min(index, logicChain.Associations.Count), association);
            handler?.Invoke(editor, new CommandShapeEventArgs(bindingShape, false));
        }
    }

    /// <summary>
    /// Replaces the whole flag byte of a link, not a single bit, and restores the previous byte on
    /// Cancel.
    /// </summary>
    public class ChangePrepFlagsCommand : DatabaseCommand
    {
        private readonly Association association;

        private readonly byte prepFlags;

        private readonly EventHandler<CommandAssociationEventArgs> handler;

        private byte saveFlags;

        public ChangePrepFlagsCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Association association, byte prepFlags, EventHandler<CommandAssociationEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.association = association ?? throw new ArgumentNullException(nameof(association));
            this.prepFlags = prepFlags;
            this.handler = handler;
        }

        protected override void Execute()
        {
            // Saved on each Execute, so undo restores the flags held just before this run.
            saveFlags = association.PrepFlags;
            association.PrepFlags = prepFlags;
            handler?.Invoke(editor, new CommandAssociationEventArgs(association, true));
        }

        protected override void Cancel()
        {
            association.PrepFlags = saveFlags;
            handler?.Invoke(editor, new CommandAssociationEventArgs(association, false));
        }
    }

    /// <summary>
    /// Replaces the whole quality mask of a link and restores the previous mask on Cancel.
    /// </summary>
    public class ChangeQualityMaskCommand : DatabaseCommand
    {
        private readonly Association association;

        private readonly ushort qualityMask;

        private readonly EventHandler<CommandAssociationEventArgs> handler;

        private ushort saveMask;

        public ChangeQualityMaskCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Association association, ushort qualityMask, EventHandler<CommandAssociationEventArgs> handler = null)
            : base(editor, databaseService, logicChain, cmdTittle)
        {
            this.association = association ?? throw new ArgumentNullException(nameof(association));
            this.qualityMask = qualityMask;
            this.handler = handler;
        }

        protected override void Execute()
        {
            // Saved on each Execute for the same reason as the prep flags.
            saveMask = association.QualityMask;
            association.QualityMask = qualityMask;
            handler?.Invoke(editor, new CommandAssociationEventArgs(association, true));
        }

        protected override void Cancel()
        {
            association.QualityMask = saveMask;
            handler?.Invoke(editor, new CommandAssociationEventArgs(association, false));
        }
    }
}
