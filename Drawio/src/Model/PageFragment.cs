using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Shapes;
using Newtonsoft.Json;

namespace Drawio
{
    /// <summary>
    /// Copied shapes, ready to be put on a page. selList holds the top-level shapes, deepList
    /// every shape (each top-level shape followed by what it carries), pastList the same shapes
    /// in the z-order they had. Links (parent, group, connector ends, hubs, jumps) point inside
    /// the fragment; Data is shared with the source.
    /// </summary>
    public class PageFragment
    {
        public List<Shape> deepList = new List<Shape>();
        public List<Shape> selList = new List<Shape>();
        public List<Shape> pastList = new List<Shape>();

        public PageFragment()
        {
        }

        /// <summary>
        /// A fragment of the shapes with everything they carry. With copy, it holds fresh copies
        /// (each source remembers its copy in Shape.Clone); otherwise the shapes themselves.
        /// Without keepData the copies lose their Data. A connector whose other end is not
        /// taken is left out.
        /// </summary>
        public PageFragment(IEnumerable<Shape> shapes, bool copy = true, bool keepData = true)
        {
            if (shapes == null)
                throw new ArgumentNullException(nameof(shapes));
            var roots = shapes.Where(s => s != null).Distinct().ToList();
            var deep = new List<Shape>();
            roots.ForEach(s => s.CollectDeep(deep));
            DropLooseConnectors(deep);
            roots = roots.Where(deep.Contains).ToList();
            var order = deep.OrderBy(s => s.Owner == null ? int.MaxValue : s.Owner.Shapes.IndexOf(s))
                .ThenBy(s => deep.IndexOf(s)).ToList();
            if (copy)
                Fill(roots, deep, order, keepData);
            else
            {
                selList = roots;
                deepList = deep;
                pastList = order;
            }
        }

        /// <summary>
        /// Bound on the page of the top-level shapes with all they carry.
        /// </summary>
        [JsonIgnore] public Rect Bound => CalcBound(selList);

        /// <summary>
        /// Bound on the page of the shapes with their members and attached shapes (rotations
        /// included), or NullRect for none.
        /// </summary>
        public static Rect CalcBound(List<Shape> shapes)
        {
            var deep = new List<Shape>();
            shapes?.ForEach(s => s.CollectDeep(deep));
            var r = Rect.NullRect;
            deep.ForEach(s => r = Rect.Union(r, s.PageBound));
            return r;
        }

        /// <summary>
        /// A fresh copy of the fragment, so that it can be pasted again.
        /// </summary>
        public PageFragment Pull()
        {
            var f = new PageFragment();
            f.Fill(selList, deepList, pastList, true);
            return f;
        }

        /// <summary>
        /// Moves every shape of the fragment once.
        /// </summary>
        public void Move(double dx, double dy)
        {
            deepList.ForEach(s => s.Translate(dx, dy));
        }

        private void Fill(List<Shape> roots, List<Shape> deep, List<Shape> order, bool keepData)
        {
            var map = new Dictionary<Shape, Shape>();
            foreach (var s in deep)
            {
                var c = s.CopyShape();
                if (!keepData)
                    c.Data = null;
                map[s] = c;
                s.Clone = c;
            }
            Shape Map(Shape s) => s != null && map.TryGetValue(s, out var c) ? c : null;
            foreach (var s in deep)
                s.CopyLinks(map[s], Map);
            selList = roots.Select(Map).ToList();
            deepList = deep.Select(Map).ToList();
            pastList = order.Select(Map).ToList();
        }

        /// <summary>
        /// Removes connectors (with their hub and inversion mark) that lack an end in the set.
        /// </summary>
        private static void DropLooseConnectors(List<Shape> deep)
        {
            foreach (var c in deep.OfType<ConnShape>().ToList())
            {
                if (c.srcJack != null && deep.Contains(c.srcJack) && c.dstJack != null && deep.Contains(c.dstJack))
                    continue;
                deep.Remove(c);
                if (c.Hub != null)
                    deep.Remove(c.Hub);
                if (c.inversion != null)
                    deep.Remove(c.inversion);
            }
        }
    }
}
