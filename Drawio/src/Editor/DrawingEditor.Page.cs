/*
 * Adds, deletes and edits pages of the drawing through undoable commands, and keeps a separate
 * selection for each page. Each command's callback gets done: when it is true the callback shows
 * the new or neighbouring page, and when false it shows the page that was shown before, then
 * raises the matching page event. SwitchTo saves the selection of the page being left in
 * pageStates and restores the saved selection of the page being shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Commands;
using Drawio.Shapes;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
    public partial class DrawingEditor
    {
        /// <summary>
        /// Shows another page without telling the page list (the page events tell it).
        /// </summary>
        private void SwitchTo(Page page)
        {
            // A copy is stored, so later changes to selected do not alter the saved selection.
            if (activePage != null)
                pageStates[activePage] = selected.ToList();
            activePage = page;
            // A page with no saved entry starts with an empty selection.
            selected = page != null && pageStates.TryGetValue(page, out var sel) ? sel.ToList() : new List<Shape>();
        }

        /// <summary>
        /// Adds a page at the end and shows it.
        /// </summary>
        public Page AddPage(int width, int height, string name)
        {
            var page = new Page(drawing, width, height, name);
            if (activePage != null)
                page.Color = activePage.Color;
            // Captured before pushing, so an undo returns to the page that was shown when the page
            // was added.
            var prev = activePage;
            PushCommand(new EditCommand(this, Strings.CmdAddPage, () => new object[] { drawing.Pages },
                () => drawing.Pages.Add(page),
                done =>
                {
                    SwitchTo(done ? page : prev);
                    RaisePageAdded(new PageEventArgs { Page = page, PrevPage = prev, Executed = done });
                }));
            return page;
        }

        public virtual bool DeletePageCanExecute => drawing.Pages.Count > 1;

        /// <summary>
        /// Removes the page; the page before it (or the next one) is shown.
        /// </summary>
        public void DeletePage(Page page)
        {
            // The count check keeps at least one page and guarantees that index 1 exists below.
            if (page == null || drawing.Pages.Count < 2 || !drawing.Pages.Contains(page))
                return;
            int index = drawing.Pages.IndexOf(page);
            // With pages A, B, C, deleting A shows B (index 0 takes Pages[1]), and deleting C
            // shows B (index 2 takes index 1).
            var next = drawing.Pages[index > 0 ? index - 1 : 1];
            PushCommand(new EditCommand(this, Strings.CmdDeletePage, () => new object[] { drawing.Pages },
                () => drawing.Pages.Remove(page),
                done =>
                {
                    SwitchTo(done ? next : page);
                    RaisePageDeleted(new PageEventArgs { Page = page, PrevPage = next, Executed = done });
                }));
        }

        /// <summary>
        /// Renames and resizes the active page and sets the grid step of the drawing.
        /// </summary>
        public void ChangePageProperties(string name, int width, int height, int gridStep)
        {
            var page = activePage;
            if (page == null)
                return;
            string oldName = page.Name;
            int oldWidth = page.Width, oldHeight = page.Height, oldStep = drawing.GridStep;
            // When nothing changes, no command is pushed.
            if (oldName == name && oldWidth == width && oldHeight == height && oldStep == gridStep)
                return;
            // The grid step belongs to the drawing, so undo restores it together with the page's
            // own values.
            PushCommand(new PagePropertiesCommand(this, page,
                () => { page.Name = name; page.Width = width; page.Height = height; drawing.GridStep = gridStep; },
                () => { page.Name = oldName; page.Width = oldWidth; page.Height = oldHeight; drawing.GridStep = oldStep; },
                done => RaisePagePropertiesChanged(new PageEventArgs { Page = page, PrevPage = page, Executed = done })));
        }
    }
}
