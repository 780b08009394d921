/*
 * Deletes a tag from a logic chain as an undoable command. Execute removes the tag together with
 * its characters, constants, parameters and every association that starts or ends at it, closes
 * the gap in tag order numbers and, for a task tag, renumbers the order constants held by other
 * tags. Cancel puts back everything Execute recorded in the two private record classes and the
 * del_ lists. Both methods end by raising the handler with the bound shape, passing true after
 * Execute and false after Cancel.
 */
namespace IxmeDex.DbAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json.Serialization;
    using Drawio;
    /// <summary>
    /// command to delete tag
    /// </summary>
    public class DeleteTagCommand : DatabaseCommand
    {
        /// <summary>
        /// store delete order
        /// </summary>
        private class SaveTagOrder
        {
            /// <summary>
            /// tag
            /// </summary>
            public GenericTag tag;

            /// <summary>
            /// save order
            /// </summary>
            public ushort saveOrder;

            /// <summary>
            /// new order
            /// </summary>
            public ushort newOrder;
        }
        /// <summary>
        /// store delete order
        /// </summary>
        private class SaveTagTask
        {
            /// <summary>
            /// constant
            /// </summary>
            public Constant cnstTask;

            /// <summary>
            /// save num
            /// </summary>
            public ConstantValue saveNum;

            /// <summary>
            /// new num
            /// </summary>
            public ConstantValue newNum;
        }
        /// <summary>
        /// binding tag
        /// </summary>
        protected readonly GenericTag bindingTag;

        /// <summary>
        /// binding shape
        /// </summary>
        protected readonly Shape bindingShape;

        /// <summary>
        /// edit finish handler
        /// </summary>
        protected readonly EventHandler<CommandShapeEventArgs> handler;

        /// <summary>
        /// order of tags need saved
        /// </summary>
        private List<SaveTagOrder> saveOrders = new List<SaveTagOrder>();

        /// <summary>
        /// order of tags need saved
        /// </summary>
        private List<SaveTagTask> saveTasks = new List<SaveTagTask>();

        /// <summary>
        /// delete characters
        /// </summary>
        private List<Character> del_characters;

        /// <summary>
        /// delete constants
        /// </summary>
        private List<Constant> del_constants;

        /// <summary>
        /// delete parameters
        /// </summary>
        private List<Parameter> del_parameters;

        /// <summary>
        /// delete associations
        /// </summary>
        private List<Association> del_associations;

        /// <summary>
        /// get working tag
        /// </summary>
        public GenericTag WorkingTag { get { return bindingTag; } }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="editor">editor</param>
        /// <param name="databaseService">database</param>
        /// <param name="logicChain">logic chain</param>
        /// <param name="cmdTittle">command title</param>
        /// <param name="shape">shape</param>
        /// <param name="handler">handler</param>
        public DeleteTagCommand(DrawingEditor editor, DatabaseService databaseService, LogicChain logicChain, string cmdTittle, Shape shape, EventHandler<CommandShapeEventArgs> handler) :
            base(editor, databaseService, logicChain, cmdTittle)
        {
            // A null shape is rejected, but its Data is cast without a check: a Data that is not a
            // GenericTag throws InvalidCastException, while a null Data leaves bindingTag null, so
            // Execute and Cancel change nothing and only raise the handler.
            this.bindingShape = shape ?? throw new ArgumentNullException(nameof(shape));
            this.bindingTag = (GenericTag)shape.Data;
            this.handler = handler;
        }

        /// <summary>
        /// execute
        /// </summary>
        protected override void Execute()
        {
            if (bindingTag != null)
            {
                // Cleared so that a repeated Execute records only the current shift; each tag
                // ranked after the deleted one is recorded with its old order and that order minus
                // one.
                saveOrders.Clear();
                foreach (GenericTag tag in logicChain.Tags)
                {
                    if (tag.Order > bindingTag.Order)
                    {
                        // Example: deleting the tag with Order 3 records tags at 4 and 5 with new
                        // orders 3 and 4; the new values are applied only at the end, after the
                        // tag has been removed.
                        saveOrders.Add(new SaveTagOrder { tag = tag, saveOrder = tag.Order, newOrder = (ushort)(tag.Order - 1) });
                    }
                }
                //处理间隔转发的order值模板的数据
                if (this.bindingTag.UnitType.Num == (ushort)TagType.TaskTag)
                {
                    // The task tag's own order is the constant whose template property Num is 1;
                    // if it has no such constant, no order constants are renumbered.
                    Constant order_orgin = this.logicChain.Constants.Find(a => a.Tag.Equals(this.bindingTag) && a.TemplProperty.Num == 1);
                    if (order_orgin != null)
                    {
                        byte u8OrginOrder = Convert.ToByte(order_orgin.Value);
                        //处理等于的Order
                        List<Constant> eq_order = this.logicChain.Constants.FindAll(a => (!a.Tag.Equals(this.bindingTag) && a.Tag.UnitType.Num != (ushort)TagType.TaskTag && a.TemplProperty.Num == 1));

                        // For constants on non-task tags, one equal to the deleted task's order is
                        // reset to 0, one above it drops by one, and lower ones are left alone;
                        // for example, deleting order 2 turns a 2 into 0 and a 3 into 2.
                        foreach (Constant eq_item in eq_order)
                        {
                            byte u8EqOrder = Convert.ToByte(eq_item.Value);
                            if (u8EqOrder == u8OrginOrder)
                            {
                                SaveTagTask task = new SaveTagTask
                                {
                                    cnstTask = eq_item,
                                    saveNum = eq_item.Value,
                                    newNum = new ConstantValue(0, eq_item.TemplProperty.ConstantType.ConstantType)
                                };

                                // The new value is written at once and the old one is kept in
                                // saveTasks, which Cancel reads to restore it.
                                eq_item.Value = task.newNum;
                                saveTasks.Add(task);
                            }
                            else if (u8EqOrder > u8OrginOrder)
                            {
                                // The prefix decrement makes the stored value one less than the
                                // value just read.
                                SaveTagTask task = new SaveTagTask
                                {
                                    cnstTask = eq_item,
                                    saveNum = eq_item.Value,
                                    newNum = new ConstantValue(--u8EqOrder, eq_item.TemplProperty.ConstantType.ConstantType)
                                };

                                eq_item.Value = task.newNum;
                                saveTasks.Add(task);
                            }
                        }

                        //处理大于的Order
                        eq_order = this.logicChain.Constants.FindAll(a => (!a.Tag.Equals(this.bindingTag) && a.Tag.UnitType.Num == (ushort)TagType.TaskTag && a.TemplProperty.Num == 1));
                        // Other task tags only close the gap, with no reset to 0: with orders 1, 2
                        // and 3 and order 2 deleted, the 3 becomes 2.
                        foreach (Constant eq_item in eq_order)
                        {
                            byte u8EqOrder = Convert.ToByte(eq_item.Value);
                            if (u8EqOrder > u8OrginOrder)
                            {
                                SaveTagTask task = new SaveTagTask
                                {
                                    cnstTask = eq_item,
                                    saveNum = eq_item.Value,
                                    newNum = new ConstantValue(--u8EqOrder, eq_item.TemplProperty.ConstantType.ConstantType)
                                };

                                eq_item.Value = task.newNum;
                                saveTasks.Add(task);
                            }
                        }

                    }

                }

                // The related items are captured before the RemoveAll calls below, because Cancel
                // re-adds exactly these lists.
                del_characters = logicChain.Characters.FindAll(a => a.Tag.Equals(bindingTag));
                del_constants = logicChain.Constants.FindAll(a => a.Tag.Equals(bindingTag));
                del_parameters = logicChain.Parameters.FindAll(a => a.Tag.Equals(bindingTag));
                del_associations = logicChain.Associations.FindAll(a => a.Source.Equals(bindingTag) || a.Destination.Equals(bindingTag));

                // Associations are matched on either end, so any link from or to the deleted tag
                // goes.
                logicChain.Associations.RemoveAll(a => a.Source.Equals(bindingTag) || a.Destination.Equals(bindingTag));
                logicChain.Characters.RemoveAll(a => a.Tag.Equals(bindingTag));
                logicChain.Constants.RemoveAll(a => a.Tag.Equals(bindingTag));
                logicChain.Parameters.RemoveAll(a => a.Tag.Equals(bindingTag));
                logicChain.Tags.Remove(bindingTag);
                // Orders are shifted only after the tag has left Tags, so the deleted tag keeps
                // its own Order for a later Cancel.
                saveOrders.ForEach(a => a.tag.Order = a.newOrder);
            }
            // Raised even when bindingTag is null; true marks the deletion as applied.
            handler?.Invoke(this.editor, new CommandShapeEventArgs(this.bindingShape, true));
        }

        /// <summary>
        /// cancel
        /// </summary>
        protected override void Cancel()
        {
            if (bindingTag != null)
            {
                // Original orders are restored first, then the tag and its related items are put
                // back.
                saveOrders.ForEach(a => a.tag.Order = a.saveOrder);

                logicChain.Tags.Add(bindingTag);
                // Each list is null until Execute fills it and is set back to null once re-added,
                // so a Cancel with nothing recorded adds nothing and a second Cancel adds no
                // duplicates.
                if (del_characters != null)
                {
                    logicChain.Characters.AddRange(del_characters);
                    del_characters = null;
                }
                if (del_constants != null)
                {
                    logicChain.Constants.AddRange(del_constants);
                    del_constants = null;
                }
                if (del_parameters != null)
                {
                    logicChain.Parameters.AddRange(del_parameters);
                    del_parameters = null;
                }
                if (del_associations != null)
                {
                    logicChain.Associations.AddRange(del_associations);
                    del_associations = null;
                }

                // Restores every order constant changed by the task-tag renumbering and empties
                // the record so the old values are not applied twice.
                if (saveTasks.Count > 0)
                {
                    saveTasks.ForEach(a => a.cnstTask.Value = a.saveNum);
                    saveTasks.Clear();
                }
            }
            // false tells the handler that the deletion was undone.
            handler?.Invoke(this.editor, new CommandShapeEventArgs(this.bindingShape, false));
        }
    }
}
