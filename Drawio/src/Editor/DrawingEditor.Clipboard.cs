/*
 * Copies, cuts and pastes the selected shapes as PageFragment objects, drops stencils, lets one
 * shape take another's place, and deletes, groups and ungroups shapes. Each edit captures the
 * active page and the current selection when it is built. It then goes through PageEdit with three
 * lambdas: the objects it touches, the action that changes the page, and a callback given true
 * after doing and false after undoing, which resets the selection and raises the event the views
 * follow. Deletion first expands the selection through DeleteList, and Detach records page
 * positions and unhooks connectors before shapes leave the page list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Commands;
using Drawio.Shapes;
using Drawio.Stencils;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
    public partial class DrawingEditor
    {
        #region copy and paste
        public virtual bool CopyCanExecute => selected.Count > 0;

        public virtual bool CutCanExecute => selected.Count > 0;

        /// <summary>
        /// A copy of the selected shapes (with what is attached to them, and the connectors whose
        /// both ends are copied).
        /// </summary>
        public object CreateCopy() => selected.Count == 0 ? null : new PageFragment(selected, true, true);

        public virtual PageFragment Copy() => CreateCopy() as PageFragment;

        public virtual PageFragment Cut()
        {
            // The copy is taken before Delete pushes its own undoable step, so the returned
            // fragment still holds the shapes after they leave the page.
            var frag = Copy();
            if (frag != null)
                Delete();
            return frag;
        }

        /// <summary>
        /// Shifts the shapes of a fragment before it is pasted.
        /// </summary>
        public void PasteWithOffset(PageFragment frag, int offsetX, int offsetY)
        {
            if (frag == null || (offsetX == 0 && offsetY == 0))
                return;
            frag.Move(offsetX, offsetY);
        }

        /// <summary>
        /// Puts the fragment's shapes on the active page as one step and selects them.
        /// </summary>
        public virtual void Paste(PageFragment frag)
        {
            if (frag == null)
                return;
            PushCommand(CreatePasteFragmentCommand(frag));
            SelectShapes(frag.selList.ToArray());
        }

        /// <summary>
        /// The command that puts the fragment's shapes on the active page (on top).
        /// </summary>
        public Command CreatePasteFragmentCommand(PageFragment frag)
        {
            // Page and selection are fixed now, so the command later acts on this page and an undo
            // restores this selection, whichever page is active by then.
            var page = activePage;
            var prev = selected.ToList();
            // The page's shape list is touched, so undo puts it back without the pasted shapes.
            return PageEdit(Strings.CmdPaste, () => new object[] { page.Shapes }.Concat(frag.deepList).Concat(frag.pastList),
                () => frag.pastList.ForEach(s =>
                {
                    s.Owner = page;
                    // The check keeps a shape from being listed twice on the page.
                    if (!page.Shapes.Contains(s))
                        page.Shapes.Add(s);
                }),
                done =>
                {
                    SetSelection(done ? frag.selList : prev);
                    RaisePasted(new PasteEventArgs { Executed = done, Fragment = frag, PrevSelected = prev });
                });
        }

        /// <summary>
        /// A stencil dropped on the page: a copy of its shapes with the top-left corner at the
        /// point.
        /// </summary>
        public void AddStencil(Stencil stencil, _Point topLeft)
        {
            if (stencil == null || topLeft == null)
                return;
            var frag = new PageFragment(stencil.Selected, true, true);
            if (frag == null || frag.selList.Count == 0)
                return;
            // The offset moves the fragment's bound onto the drop point: a bound at (40, 25) and a
            // point at (100, 60) give (60, 35); the casts drop fractions toward zero.
            Rect b = PageFragment.CalcBound(frag.selList);
            PasteWithOffset(frag, (int)(topLeft.x - b.X), (int)(topLeft.y - b.Y));
            AddStencilToPage(stencil, frag);
        }

        /// <summary>
        /// Derived editors may handle a dropped stencil another way; the default is a plain paste.
        /// </summary>
        protected virtual void AddStencilToPage(Stencil stencil, PageFragment frag) => Paste(frag);

        /// <summary>
        /// The target takes the outline of the fragment's shape: the new shape gets the target's
        /// place, size, data and attached shapes, and replaces it on the page.
        /// </summary>
        public Command PullShapeCommand(Shape target, PageFragment frag, string title)
        {
            if (target == null || frag == null || frag.selList.Count == 0)
                return null;
            var page = activePage;
            // Only the first shape of the fragment takes the target's place; any other pasted
            // shapes go right after it.
            var shape = frag.selList[0];
            var prev = selected.ToList();
            var old = new List<Shape> { target };
            // The target's children are touched because they move to the new shape.
            var cmd = PageEdit(title, () => new object[] { page.Shapes, target, shape }.Concat(target.Childs ?? new List<Shape>()).Concat(frag.deepList),
                () =>
                {
                    // The index is read before the swap, so the new shape keeps the target's place
                    // in the drawing order.
                    int index = page.Shapes.IndexOf(target);
                    shape.SetBound(target.Bound);
                    shape.Angle = target.Angle;
                    shape.Data = target.Data;
                    target.Data = null;
                    // The loop runs over a copy because RemoveChild changes the target's Childs
                    // list.
                    foreach (var child in target.Childs?.ToList() ?? new List<Shape>())
                    {
                        target.RemoveChild(child);
                        shape.AddChild(child);
                    }
                    shape.Owner = page;
                    page.Shapes[index] = shape;
                    // The pre-increment puts the extra shapes after the new one: with the target
                    // at 4, the new shape stays at 4 and the others go to 5, 6 and on.
                    frag.pastList.Where(s => s != shape && !page.Shapes.Contains(s)).ToList().ForEach(s => { s.Owner = page; page.Shapes.Insert(++index, s); });
                },
                done =>
                {
                    // Indexes are taken again on both do and undo; a shape not on the page gets -1
                    // from IndexOf.
                    frag.pastList.ForEach(s => s.SavedIndex = page.Shapes.IndexOf(s));
                    target.SavedIndex = page.Shapes.IndexOf(target);
                    SetSelection(done ? new List<Shape> { shape } : prev);
                    RaiseShapeChanged(new ChangeShapeEventArgs { Executed = done, NewShapeFragment = frag, OldRemoveList = old, PrevSelected = prev });
                });
            // The command is pushed here and also returned, already done.
            PushCommand(cmd);
            return cmd;
        }
        #endregion

        #region delete
        public virtual bool DeleteCanExecute => selected.Count > 0;

        public virtual void Delete()
        {
            if (selected.Count > 0)
                PushCommand(CreateDeleteCommand());
        }

        /// <summary>
        /// The command that removes the selected shapes with everything attached to them: jacks and
        /// labels, members of groups, the connectors of their jacks (with hubs and inversion marks)
        /// and the destinations of deleted jump sources.
        /// </summary>
        public Command CreateDeleteCommand()
        {
            var page = activePage;
            var sel = selected.ToList();
            // The full list of shapes to delete is worked out once, when the command is built.
            var delete = DeleteList(sel);
            var touched = new List<object> { page.Shapes };
            touched.AddRange(Touched(delete));
            foreach (var s in delete)
            {
                // Parents, groups and jump sources of deleted shapes lose a reference, so their
                // state is touched too, each added once.
                if (s.Parent != null && !touched.Contains(s.Parent))
                    touched.Add(s.Parent);
                if (s.Group != null && !touched.Contains(s.Group))
                    touched.Add(s.Group);
                if (s is JumpDstShape d && d.SrcJump != null && !touched.Contains(d.SrcJump))
                    touched.Add(d.SrcJump);
            }
            // Detach fills this map in the do action; the callback reads it to give each removed
            // shape its former page index.
            var indexes = new Dictionary<Shape, int>();
            var conns = delete.OfType<ConnShape>().ToList();
            return PageEdit(sel.Count == 1 ? Strings.CmdDeleteShape : Strings.CmdDeleteShapes, () => touched,
                () =>
                {
                    Detach(page, delete, conns, indexes);
                    foreach (var s in delete)
                    {
                        // A child whose parent is also deleted stays attached, so the removed
                        // subtree keeps its shape; only surviving parents drop it.
                        if (s.Parent != null && !delete.Contains(s.Parent))
                            s.Parent.RemoveChild(s);
                        if (s is JumpDstShape d && d.SrcJump != null && !delete.Contains(d.SrcJump))
                            d.SrcJump.DestJumps?.Remove(d);
                    }
                    page.Shapes.RemoveAll(delete.Contains);
                    // Surviving source jacks lost connectors, so their hubs are placed again, once
                    // per jack.
                    foreach (var src in conns.Select(c => c.srcJack).Where(j => j != null && !delete.Contains(j)).Distinct())
                        ShapeTools.SetHubsPositions(src);
                },
                done =>
                {
                    // Removed shapes are reported in their former page order, each with its
                    // SavedIndex.
                    var list = indexes.OrderBy(p => p.Value).Select(p => p.Key).ToList();
                    list.ForEach(s => s.SavedIndex = indexes[s]);
                    conns.ForEach(c => UpdateJumpSigns(c.srcJack));
                    SetSelection(done ? new List<Shape>() : sel);
                    RaiseShapesDeleted(new ShapesDeletedEventArgs { Executed = done, DelList = list, SelList = sel });
                    // Only connectors whose source jack survives are reported on their own.
                    foreach (var c in conns.Where(c => c.srcJack != null && !delete.Contains(c.srcJack)))
                        RaiseConnDeleted(c);
                });
        }

        /// <summary>
        /// Notes the page index of each shape to delete and unhooks the connectors to delete from their jacks.
        /// </summary>
        private static void Detach(Page page, List<Shape> delete, List<ConnShape> conns, Dictionary<Shape, int> indexes)
        {
            // Positions are read before anything is removed, so they are the indexes the shapes
            // had on the page.
            foreach (var s in page.Shapes.Where(delete.Contains))
                indexes[s] = page.Shapes.IndexOf(s);
            foreach (var c in conns)
            {
                c.srcJack?.RemoveConnector(c);
                c.dstJack?.RemoveConnector(c);
                // A hub belongs to the source jack, so it comes off that jack with the connector.
                if (c.Hub != null)
                    c.srcJack?.RemoveHub(c.Hub);
            }
        }

        /// <summary>
        /// Everything that goes when these shapes are deleted.
        /// </summary>
        private List<Shape> DeleteList(IEnumerable<Shape> shapes)
        {
            var list = Deep(shapes);
            // The loop runs by index while the list grows, so shapes added later are expanded too.
            // Deleting a shape adds its jacks, their connectors, then each connector's hub and
            // inversion mark. The Contains check keeps each shape once and so ends the loop.
            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i];
                var more = new List<Shape>();
                if (s is JackShape j && j.conns != null)
                    more.AddRange(j.conns);
                if (s is ConnShape c)
                {
                    if (c.Hub != null)
                        more.Add(c.Hub);
                    if (c.inversion != null)
                        more.Add(c.inversion);
                }
                if (s is JumpSrcShape js && js.DestJumps != null)
                    more.AddRange(js.DestJumps);
                foreach (var m in more)
                    foreach (var d in m.DeepList())
                        if (!list.Contains(d))
                            list.Add(d);
            }
            return list;
        }
        #endregion

        #region groups
        /// <summary>
        /// Only two or more top-level shapes that are not in a group and are not connectors can be
        /// grouped.
        /// </summary>
        public virtual bool GroupSelectedCanExecute => selected.Count > 1 && selected.All(s => s.Parent == null && s.Group == null && !(s is ConnShape));

        public virtual bool UngroupSelected_CanExecute => selected.Count == 1 && selected[0] is GroupShape;

        /// <summary>
        /// Makes one group of the selected shapes.
        /// </summary>
        public void GroupSelected()
        {
            if (!GroupSelectedCanExecute)
                return;
            var page = activePage;
            var items = selected.ToList();
            GroupShape group = null;
            // The touched lambda reads group when it is called: before the do action it is null,
            // after it the new group is included.
            PushCommand(PageEdit(Strings.CmdGroup, () => new object[] { page.Shapes, group }.Concat(Deep(items)),
                () =>
                {
                    group = new GroupShape(items) { Owner = page, Pen = ActivePen.Clone(), Fill = ActiveFill.Clone() };
                    // The group goes just above its highest member: members at indexes 2 and 7 put
                    // it at 8.
                    int index = Deep(items).Max(s => page.Shapes.IndexOf(s));
                    page.Shapes.Insert(index + 1, group);
                },
                done =>
                {
                    SetSelection(done ? new List<Shape> { group } : items);
                    RaiseShapesGrouped(new ShapeEventArgs { Shape = group, Executed = done, PrevSelected = items });
                    // The panels follow the new selection.
                    RaiseSelected();
                }));
        }

        /// <summary>
        /// Breaks the selected group into its members, which keep their look on the page.
        /// </summary>
        public void UngroupSelected()
        {
            if (!UngroupSelected_CanExecute)
                return;
            var page = activePage;
            var group = (GroupShape)selected[0];
            // The members are copied before Ungroup changes the group's list.
            var items = group.items.ToList();
            PushCommand(PageEdit(Strings.CmdUngroup, () => new object[] { page.Shapes, group }.Concat(Deep(items)),
                () =>
                {
                    group.Ungroup();
                    page.Shapes.Remove(group);
                    // A nested group is also taken out of the group that holds it.
                    group.Group?.items.Remove(group);
                },
                done =>
                {
                    SetSelection(done ? items : new List<Shape> { group });
                    RaiseShapesUngrouped(new ShapeEventArgs { Shape = group, Executed = done, PrevSelected = done ? new List<Shape> { group } : items });
                    // The panels follow the new selection.
                    RaiseSelected();
                }));
        }
        #endregion
    }
}
