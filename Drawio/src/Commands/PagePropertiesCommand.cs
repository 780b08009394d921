/*
 * Changes page properties through two delegates from the caller: apply makes the change on Execute
 * (do and redo) and restore undoes it on Cancel, so the old and new values live in those delegates
 * rather than in a snapshot. After either, the page is shown and notify gets true or false.
 */
using System;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio.Commands
{
    /// <summary>
    /// New name and size of a page and grid step of its drawing; undo puts the old ones back.
    /// </summary>
    public class PagePropertiesCommand : Command
    {
        private readonly Page page;
        private readonly Action apply;
        private readonly Action restore;
        private readonly Action<bool> notify;

        public PagePropertiesCommand(DrawingEditor editor, Page page, Action apply, Action restore, Action<bool> notify) : base(editor)
        {
            this.page = page;
            this.apply = apply;
            this.restore = restore;
            this.notify = notify;
        }

        public override string Title => Strings.CmdPageProperties;

        protected internal override void Execute()
        {
            apply();
            Show();
            notify?.Invoke(true);
        }

        protected internal override void Cancel()
        {
            restore();
            Show();
            notify?.Invoke(false);
        }

        private void Show()
        {
            // A page that has left the drawing since the edit is not made active.
            if (editor.ActivePage != page && editor.drawing.Pages.Contains(page))
                editor.ActivePage = page;
        }
    }
}
