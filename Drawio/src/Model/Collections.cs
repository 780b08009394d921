/*
 * Wraps a shape list owned elsewhere and forwards indexing, membership tests and enumeration
 * straight to it without copying; nothing here adds or removes shapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Drawio
{
    /// <summary>
    /// Read-only live view of a list of shapes (the editor's selection).
    /// </summary>
    public class ShapeCollection : IEnumerable<Shape>
    {
        private readonly List<Shape> list;

        public ShapeCollection(List<Shape> list)
        {
            // A null list is rejected here, so the forwarding members never have to check for it.
            this.list = list ?? throw new ArgumentNullException(nameof(list));
        }

        public Shape this[int index] => list[index];
        public bool Contains(Shape shape) => list.Contains(shape);
        public IEnumerator<Shape> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}
