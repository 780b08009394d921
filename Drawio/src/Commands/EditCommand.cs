using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Common;

namespace Drawio.Commands
{
    /// <summary>
    /// An edit of the document that undoes by putting back the state its objects had. The first
    /// Execute does the edit (Do) between two snapshots of the objects it touches; a later
    /// Execute (redo) puts back the state after the edit, Cancel (undo) the state before it.
    /// After either, Notify tells the views what changed (true for do/redo, false for undo).
    /// </summary>
    public class EditCommand : Command
    {
        private readonly string title;
        private readonly Func<IEnumerable<object>> touched;
        private readonly Action doIt;
        private readonly Action<bool> notify;
        private Snapshot before;
        private Snapshot after;

        /// <param name="touched">The objects the edit changes; asked before and after Do, so
        /// objects that Do creates are included in the state after.</param>
        public EditCommand(DrawingEditor editor, string title, Func<IEnumerable<object>> touched, Action doIt, Action<bool> notify)
            : base(editor)
        {
            this.title = title;
            this.touched = touched ?? throw new ArgumentNullException(nameof(touched));
            this.doIt = doIt;
            this.notify = notify;
        }

        public override string Title => title;

        /// <summary>
        /// The page the edit is on: redo and undo show it first, so the views follow the change.
        /// </summary>
        public Page Page { get; set; }

        private void ShowPage()
        {
            if (Page != null && editor.ActivePage != Page && editor.drawing.Pages.Contains(Page))
                editor.ActivePage = Page;
        }

        protected internal override void Execute()
        {
            if (after == null)
            {
                var objects = touched().ToList();
                before = Snapshot.Take(objects);
                doIt?.Invoke();
                after = Snapshot.Take(objects.Concat(touched()));
            }
            else
            {
                ShowPage();
                after.Restore();
            }
            notify?.Invoke(true);
        }

        protected internal override void Cancel()
        {
            ShowPage();
            before.Restore();
            notify?.Invoke(false);
        }
    }

    /// <summary>
    /// Several commands as one step: done in order, undone in reverse order. A base for
    /// composite commands of applications.
    /// </summary>
    public class CompositeCommand : Command
    {
        private readonly string title;
        private readonly List<Command> commands;

        public CompositeCommand(DrawingEditor editor, string title, params Command[] commands) : base(editor)
        {
            this.title = title;
            this.commands = (commands ?? Array.Empty<Command>()).Where(c => c != null).ToList();
        }

        public override string Title => title;

        public IEnumerable<Command> Commands => commands;

        protected internal override void Execute() => commands.ForEach(c => c.Execute());

        protected internal override void Cancel()
        {
            for (int i = commands.Count - 1; i >= 0; i--)
                commands[i].Cancel();
        }
    }
}
