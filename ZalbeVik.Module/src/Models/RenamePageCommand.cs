/*
 * Undoable rename of a page. The constructor reads the current name, Execute sets the new one and
 * Cancel restores the old one, and each then tells the handler with Executed set to true or false.
 */
using System;
using Drawio;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Renames a page; the handler hears of both the rename and its undo.
    /// </summary>
    public class RenamePageCommand : Command
    {
        private readonly Page page;
        private readonly string newTitle;
        private readonly string oldTitle;
        private readonly EventHandler<PageEventArgs> handler;

        public RenamePageCommand(DrawingEditor editor, Page page, string newTitle, EventHandler<PageEventArgs> handler) : base(editor)
        {
            this.page = page ?? throw new ArgumentNullException(nameof(page));
            this.newTitle = newTitle;
            oldTitle = page.Name;
            this.handler = handler;
        }

        /// <summary>
        /// Built from both names: for example, renaming Main to Pump gives the page text, then
        /// "Main -&gt; Pump".
        /// </summary>
        public override string Title => string.Format("{0}: {1} -> {2}", Culture.Strings.PageText, oldTitle, newTitle);

        protected override void Execute()
        {
            page.Name = newTitle;
            handler?.Invoke(editor, new PageEventArgs { Page = page, Executed = true });
        }

        protected override void Cancel()
        {
            page.Name = oldTitle;
            handler?.Invoke(editor, new PageEventArgs { Page = page, Executed = false });
        }
    }
}
