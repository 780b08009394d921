/*
 * Decides which shapes to delete. It starts from the selection, lets the database service veto
 * associations and tags, and asks the user once before deleting tags that are still in use. It
 * then adds or blocks jump source shapes and connectors on the active page that hang off allowed
 * shapes. Shapes are matched by Equals. Cancelling the warning returns an empty list.
 */
using IxmeDex.Core;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using ZalbeVik.Module.Culture;
using Drawio;
using Drawio.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Pairs a shape with an allow flag. Every strategy here returns a list of these.
    /// </summary>
    public class ShapeOperation
    {
        public Shape shape;
        public bool allow;
    }
    public class ShapeDeleteStrategy
    {
        public List<ShapeOperation> Choice(
            Editor editor,
            LogicChain logicChain,
            List<Shape> source,
            bool prepFlag,
            ILogService log)
        {
            List<ShapeOperation> dest = source.Select(item => new ShapeOperation { shape = item, allow = false }).ToList();

            // An empty selection returns before the editor or database are touched.
            if (!dest.Any()) return dest;

            // JumpDstShape is not in this exclusion list, so a selected jump destination with
            // other data is allowed here.
            dest.FindAll(a => a.shape.Data == null || (!(a.shape.Data is Association) && !(a.shape.Data is GenericTag) && !(a.shape.Data is JmpAssociation) && !(a.shape is JumpSrcShape) && !(a.shape is JackShape))).ForEach(c => c.allow = true);

            // For a jump association connector, the parent of the destination jack is added as
            // allowed when it is not yet in the list.
            foreach (var item in dest.FindAll(a => a.shape is ConnShape))
            {
                if (item.shape.Data is Association && !editor.DBService.CanDeleteAssociation(logicChain, item.shape.Data as Association, log))
                {
                    item.allow = false;
                }
                else if (item.shape.Data is JmpAssociation && dest.Find(a => a.shape.Equals(((item.shape as ConnShape).dstJack as Shape).Parent)) == null)
                {
                    dest.Add(new ShapeOperation { shape = ((item.shape as ConnShape).dstJack as Shape).Parent, allow = true });
                    item.allow = true;
                }
                else
                {
                    item.allow = true;
                }
            }

            // The list holds every selected association, including any the database refused above,
            // and is passed to each tag check.
            var listAssoc = dest.Where(item => item.shape.Data is Association).Select(item => item.shape.Data as Association).ToList();
            var listTag = dest.FindAll(a => a.shape.Data is GenericTag);

            ShowMessageResult result = ShowMessageResult.None;
            foreach (var item in listTag)
            {
                item.allow = true;
                // The warning is shown at most once, because result stops being None after the
                // first prompt. After OK, later tags are not checked again. In prep mode neither
                // the check nor the dialog runs.
                if (!prepFlag && !editor.DBService.CanDeleteTag(logicChain, item.shape.Data as GenericTag, listAssoc, log) && result == ShowMessageResult.None)
                {
                    result = editor.DialogService.ShowMessage(Strings.MessageWarningOperation, ShowBoxButton.OKCancel, ShowBoxImage.Warning);

                    if(result == ShowMessageResult.Cancel)
                    {
                        break;
                    }
                }
            }
            if (!prepFlag && result == ShowMessageResult.Cancel)
            {
                dest.Clear();
                return dest;
            }

            // Scans every jump source on the active page, not just the selection. A jump source
            // that still has destination jumps blocks itself and its tag. Otherwise it follows its
            // tag's allow state.
            foreach (var shape_src_jmp in editor.ActivePage.Shapes.FindAll(a => a is JumpSrcShape))
            {
                var tagItem = listTag.Find(a => (shape_src_jmp.Data as ConnectionPoint).Tag.Equals(a.shape.Data));
                var jumpItem = dest.Find(a => a.shape.Equals(shape_src_jmp));

                if ((shape_src_jmp as JumpSrcShape).DestJumps != null && (shape_src_jmp as JumpSrcShape).DestJumps.Any())
                {
                    if (tagItem != null) tagItem.allow = false;
                    if (jumpItem != null) jumpItem.allow = false;
                }
                else if (tagItem != null && tagItem.allow)
                {
                    if (jumpItem == null)
                        dest.Add(new ShapeOperation { shape = shape_src_jmp, allow = true });
                    else
                        jumpItem.allow = true;
                }
                else
                {
                    if (jumpItem != null) jumpItem.allow = true;
                }
            }

            // A connector on the page is added when either end's parent is allowed. For example,
            // deleting tag T also adds connector T→U.
            foreach (var item in editor.ActivePage.Shapes.FindAll(a => a is ConnShape))
            {

                var srcItem = dest.Find(a => a.shape.Equals(((item as ConnShape).srcJack as Shape).Parent));
                var dstItem = dest.Find(a => a.shape.Equals(((item as ConnShape).dstJack as Shape).Parent));
                var connItem = dest.Find(a => a.shape.Equals(item));


                if (
                    (srcItem != null && srcItem.allow) ||
                    (dstItem != null && dstItem.allow))
                {
                    if (connItem == null)
                       dest.Add(new ShapeOperation { shape = item, allow = true });
                }

                // connItem was looked up before any add, so only connectors that were already
                // listed get this check.
                if (connItem != null && connItem.shape.Data is JmpAssociation)
                {
                    if ((dstItem == null || !dstItem.allow))
                    {
                        connItem.allow = false;
                    }
                }



            }

            return dest;
        }
    }
}
