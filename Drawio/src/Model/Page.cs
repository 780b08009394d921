using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Media;
using Drawio.Shapes;

namespace Drawio
{
    /// <summary>
    /// A sheet of the drawing. Shapes holds every shape of the page (group members, attached
    /// shapes, hubs included) in z-order: later is on top.
    /// </summary>
    public class Page
    {
        public Page()
        {
        }

        public Page(Drawing owner, int width, int height, string name)
        {
            Drawing = owner;
            Width = width;
            Height = height;
            Name = name;
        }

        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Color Color { get; set; } = Colors.White;
        public Drawing Drawing { get; set; }
        public List<Shape> Shapes { get; set; } = new List<Shape>();

        #region Content

        /// <summary>
        /// Puts the shape on top (or at index) and makes the page its owner.
        /// </summary>
        public void Add(Shape shape, int index = -1)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            if (index < 0 || index > Shapes.Count)
                Shapes.Add(shape);
            else
                Shapes.Insert(index, shape);
            shape.Owner = this;
        }

        /// <summary>
        /// Takes the shape off the page, remembering its z-index in SavedIndex.
        /// </summary>
        public void Remove(Shape shape)
        {
            int i = Shapes.IndexOf(shape);
            if (i < 0)
                return;
            shape.SavedIndex = i;
            Shapes.RemoveAt(i);
        }

        /// <summary>
        /// Puts the shapes back at their SavedIndex, lowest first, so each returns to its place.
        /// </summary>
        public void Restore(IEnumerable<Shape> shapes)
        {
            foreach (var s in shapes.OrderBy(s => s.SavedIndex))
                Add(s, s.SavedIndex);
        }

        /// <summary>
        /// Adds the fragment's shapes on top, in the fragment's order, noting each SavedIndex.
        /// </summary>
        public void AddFragment(PageFragment fragment)
        {
            foreach (var s in fragment.pastList)
            {
                s.SavedIndex = Shapes.Count;
                Add(s);
            }
        }

        /// <summary>
        /// Makes the page the owner of all its shapes (after loading or a bulk change).
        /// </summary>
        public void RestoreOwners()
        {
            Shapes.ForEach(s => s.Owner = this);
        }

        #endregion

        #region Queries

        /// <summary>
        /// Top-most selectable shape under the point, given as its root (group), or null.
        /// </summary>
        public Shape HitTest(double x, double y, double tolerance = 3)
        {
            for (int i = Shapes.Count - 1; i >= 0; i--)
            {
                var s = Shapes[i];
                if (s.Selectable && s.Grid == null && !(s is GroupShape) && s.HitTest(x, y, tolerance))
                    return s.Root;
            }
            return null;
        }

        /// <summary>
        /// Top-level shapes lying wholly inside the rectangle (rubber-band selection).
        /// </summary>
        public List<Shape> ShapesInside(Rect r)
            => Shapes.Where(s => s.Selectable && s.Group == null && s.Parent == null && s.Grid == null && !(s is HubShape)
                                 && r.Contains(s.PageBound)).ToList();

        /// <summary>
        /// The smallest page area, from the origin, that holds every shape; empty for no shapes.
        /// </summary>
        public Rect GetMinimizeBound()
        {
            var b = PageFragment.CalcBound(Shapes.Where(s => s.Grid == null).ToList());
            return b.IsNull ? new Rect(0, 0, 0, 0) : new Rect(0, 0, Math.Max(0, b.Right), Math.Max(0, b.Bottom));
        }

        /// <summary>
        /// Whether every shape fits on a page of the given size.
        /// </summary>
        public bool CheckSize(int width, int height)
        {
            var b = GetMinimizeBound();
            return b.Width <= width && b.Height <= height;
        }

        /// <summary>
        /// Adds the page's destinations of the jump src to dst.
        /// </summary>
        public void FillDstJumps(JumpSrcShape src, List<JumpDstShape> dst)
        {
            dst.AddRange(Shapes.OfType<JumpDstShape>().Where(j => j.SrcJump == src && !dst.Contains(j)));
        }

        #endregion

        #region Z-order

        /// <summary>
        /// Whether the shapes (taken with everything they carry) can move in that direction.
        /// </summary>
        public bool CanOrder(IEnumerable<Shape> shapes, ZOrder order)
        {
            var block = Block(shapes);
            if (block.Count == 0)
                return false;
            var idx = block.Select(s => Shapes.IndexOf(s)).ToList();
            bool toFront = order == ZOrder.BringToFront || order == ZOrder.MoveForward;
            var rest = Enumerable.Range(0, Shapes.Count).Except(idx).ToList();
            if (rest.Count == 0)
                return false;
            return toFront ? rest.Max() > idx.Min() : rest.Min() < idx.Max();
        }

        /// <summary>
        /// Changes the z-order of the shapes. Each is moved together with its group members and
        /// attached shapes, keeping their order among themselves. MoveForward / MoveBackward step
        /// over the next shape (with all it carries) above or below. Returns true when anything
        /// moved.
        /// </summary>
        public bool SetOrder(IEnumerable<Shape> shapes, ZOrder order)
        {
            var block = Block(shapes);
            if (block.Count == 0)
                return false;
            var before = Shapes.ToList();
            var others = Shapes.Where(s => !block.Contains(s)).ToList();
            int insertAt;
            switch (order)
            {
                case ZOrder.BringToFront:
                    insertAt = others.Count;
                    break;
                case ZOrder.SendBack:
                    insertAt = 0;
                    break;
                case ZOrder.MoveForward:
                {
                    int top = block.Max(s => Shapes.IndexOf(s));
                    var above = Shapes.Skip(top + 1).FirstOrDefault(s => !block.Contains(s));
                    if (above == null)
                        return false;
                    var aboveBlock = Block(new[] { above.Root });
                    int last = aboveBlock.Where(s => !block.Contains(s)).Max(s => Shapes.IndexOf(s));
                    insertAt = others.IndexOf(Shapes[last]) + 1;
                    break;
                }
                default:
                {
                    int bottom = block.Min(s => Shapes.IndexOf(s));
                    var below = Shapes.Take(bottom).LastOrDefault(s => !block.Contains(s));
                    if (below == null)
                        return false;
                    var belowBlock = Block(new[] { below.Root });
                    int first = belowBlock.Where(s => !block.Contains(s)).Min(s => Shapes.IndexOf(s));
                    insertAt = others.IndexOf(Shapes[first]);
                    break;
                }
            }
            others.InsertRange(insertAt, block);
            Shapes.Clear();
            Shapes.AddRange(others);
            return !before.SequenceEqual(Shapes);
        }

        /// <summary>
        /// The page shapes that go with the given ones, in page order.
        /// </summary>
        private List<Shape> Block(IEnumerable<Shape> shapes)
        {
            var deep = new List<Shape>();
            foreach (var s in shapes)
                deep.AddRange(s.DeepList());
            return Shapes.Where(deep.Contains).ToList();
        }

        #endregion
    }
}
