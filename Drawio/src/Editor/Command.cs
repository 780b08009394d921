using System;
using System.Collections.Generic;

namespace Drawio
{
    /// <summary>
    /// An undoable edit. The stack calls Execute to do (and redo) it and Cancel to undo it.
    /// </summary>
    public abstract class Command
    {
        protected DrawingEditor editor;

        protected Command(DrawingEditor editor)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
        }

        protected internal abstract void Execute();

        protected internal abstract void Cancel();

        /// <summary>
        /// Caption shown in the history panel.
        /// </summary>
        public abstract string Title { get; }

        /// <summary>
        /// Lets a command made of other commands (in any assembly) do and undo its parts.
        /// </summary>
        protected static void Execute(Command command) => command.Execute();

        protected static void Cancel(Command command) => command.Cancel();
    }

    /// <summary>
    /// Undo history: Commands[0..Current] are done, Commands[Current+1..Size-1] can be redone.
    /// </summary>
    public class CommandStack
    {
        private readonly int capacity;

        public CommandStack(int capacity)
        {
            this.capacity = capacity > 0 ? capacity : int.MaxValue;
        }

        public List<Command> Commands { get; } = new List<Command>();

        /// <summary>
        /// Index of the last done command; -1 when nothing is done.
        /// </summary>
        public int Current { get; private set; } = -1;

        public int Size => Commands.Count;

        public event EventHandler OnChanged;

        /// <summary>
        /// Executes the command and records it. The commands that could be redone are dropped, and
        /// the oldest one goes when the capacity is exceeded.
        /// </summary>
        public void Push(Command command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            command.Execute();
            if (Current + 1 < Commands.Count)
                Commands.RemoveRange(Current + 1, Commands.Count - Current - 1);
            Commands.Add(command);
            if (Commands.Count > capacity)
                Commands.RemoveAt(0);
            Current = Commands.Count - 1;
            OnChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanUndo(int count = 1) => count > 0 && Current + 1 >= count;

        public bool CanRedo(int count = 1) => count > 0 && Commands.Count - 1 - Current >= count;

        /// <summary>
        /// Undoes count commands, the last one first; does nothing when fewer are done.
        /// </summary>
        public void Undo(int count)
        {
            if (!CanUndo(count))
                return;
            for (int i = 0; i < count; i++)
            {
                Commands[Current].Cancel();
                Current--;
            }
            OnChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Redoes count commands in their order; does nothing when fewer can be redone.
        /// </summary>
        public void Redo(int count)
        {
            if (!CanRedo(count))
                return;
            for (int i = 0; i < count; i++)
            {
                Current++;
                Commands[Current].Execute();
            }
            OnChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
