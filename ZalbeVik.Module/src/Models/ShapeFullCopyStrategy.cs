/*
 * Wraps every source shape as allowed, with no filtering, and returns the same list form as the
 * other strategies.
 */
using IxmeDex.Core;
using IxmeDex.DbAccess;
using Drawio;
using System.Collections.Generic;
using System.Linq;

namespace ZalbeVik.Module.Models
{
    public class ShapeFullCopyStrategy
    {
        public List<ShapeOperation> Choice(
            Editor editor,
            LogicChain logicChain,
            List<Shape> source,
            bool prepFlag,
            ILogService log)
        {
            List<ShapeOperation> dest = source.Select(item => new ShapeOperation { shape = item, allow = true }).ToList();

            return dest;
        }
    }
}
