/*
 * Decides which shapes of a selection may be copied. Shapes with no data, or with data that is not
 * an association or jump association, are allowed unless they are jump source or jump destination
 * shapes. An association is allowed only when the shapes of both its endpoints are in the
 * selection and allowed.
 */
using IxmeDex.Core;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using Drawio;
using Drawio.Shapes;
using System.Collections.Generic;
using System.Linq;

namespace ZalbeVik.Module.Models
{
    public class ShapeCopyStrategy
    {
        public List<ShapeOperation> Choice(
            Editor editor,
            LogicChain logicChain,
            List<Shape> source,
            bool prepFlag,
            ILogService log)
        {
            List<ShapeOperation> dest = source.Select(item => new ShapeOperation { shape = item, allow = false }).ToList();

            dest.FindAll(a => a.shape.Data == null || (!(a.shape.Data is Association) && !(a.shape.Data is JmpAssociation) && !(a.shape is JumpDstShape) && !(a.shape is JumpSrcShape))).ForEach(c => c.allow = true);

            foreach (var item in dest.FindAll(a => a.shape.Data is Association))
            {
                // Endpoints are matched by Data.Equals. For an association A→B where only A's
                // shape is selected, destshape is null, so the association stays disallowed.
                var sourceshape = dest.Find(a => a.shape.Data != null && a.shape.Data.Equals((item.shape.Data as Association).Source));
                var destshape = dest.Find(a => a.shape.Data != null && a.shape.Data.Equals((item.shape.Data as Association).Destination));


                if (sourceshape == null || !sourceshape.allow || destshape == null || !destshape.allow)
                {
                    item.allow = false;
                }
                else
                {
                    item.allow = true;
                }
            }
            return dest;
        }
    }
}
