/*
 * Carry the data of editor actions between the code that performs them and the code that reacts:
 * page switches, shape edits, moves, resizes, rotations, deletions, pastes and style changes. Most
 * also hold an Executed flag beside the state from before the action, such as previous selections
 * and old pens, fonts and fills.
 */
using System;
using System.Collections.Generic;
using Drawio.Media;
using Drawio.Shapes;

namespace Drawio
{
    public class PageEventArgs : EventArgs
    {
        public Page Page { get; set; }
        public Page PrevPage { get; set; }
        public bool Executed { get; set; }
    }

    public class PageChangeEventArgs : EventArgs
    {
        public Page CurrPage { get; set; }
        public Page PrevPage { get; set; }
    }

    public class ShapeEventArgs : EventArgs
    {
        public Shape Shape { get; set; }
        public bool Executed { get; set; }
        /// <summary>
        /// This list has no initializer, unlike the other lists here, so it stays null until it is
        /// set.
        /// </summary>
        public List<Shape> PrevSelected { get; set; }
    }

    public class ShapesEventArgs : EventArgs
    {
        public List<Shape> Shapes { get; set; } = new List<Shape>();
        public List<Shape> Deeps { get; set; } = new List<Shape>();
        public bool ByOne { get; set; }
        public bool Executed { get; set; }
    }

    public class ShapesMoveEventArgs : EventArgs
    {
        /// <summary>
        /// Shape.MoveShapes returns a list of this kind: every shape moved, plus the connectors
        /// that were shifted or routed again.
        /// </summary>
        public List<Shape> DeepList { get; set; } = new List<Shape>();
        public IEnumerable<Shape> SelList { get; set; } = new List<Shape>();
        /// <summary>
        /// The offset in page pixels, as Shape.MoveShapes and Shape.Translate take it.
        /// </summary>
        public double Dx { get; set; }
        public double Dy { get; set; }
        public bool Executed { get; set; }
    }

    public class ShapesSizeEventArgs : EventArgs
    {
        public List<Shape> DeepList { get; set; } = new List<Shape>();
        public IEnumerable<Shape> SelList { get; set; } = new List<Shape>();
        public bool Executed { get; set; }
    }

    public class ShapesAngleEventArgs : EventArgs
    {
        public List<Shape> DeepList { get; set; } = new List<Shape>();
        public IEnumerable<Shape> SelList { get; set; } = new List<Shape>();
        /// <summary>
        /// In degrees, clockwise, as Shape.Rotate takes them; Rotate keeps the resulting angle in
        /// [0, 360), so 350 plus 20 gives 10.
        /// </summary>
        public double Angle { get; set; }
        public bool Executed { get; set; }
    }

    public class ShapesDeletedEventArgs : EventArgs
    {
        public bool Executed { get; set; }
        /// <summary>
        /// Page.Remove records each shape's z-index in SavedIndex, and Page.Restore puts the shapes
        /// back lowest index first, so removed shapes can return to their places.
        /// </summary>
        public List<Shape> DelList { get; set; } = new List<Shape>();
        public IEnumerable<Shape> SelList { get; set; } = new List<Shape>();
    }

    public class SelectEventArgs : EventArgs
    {
        public IList<Shape> Selected { get; set; } = new List<Shape>();
        public bool ByOne { get; set; }
    }

    public class TextEventArgs : EventArgs
    {
        public Shape Shape { get; set; }
        public bool Executed { get; set; }
    }

    public class JackEventArgs : EventArgs
    {
        public JackShape Jack { get; set; }
        public bool Executed { get; set; }
    }

    public class PasteEventArgs : EventArgs
    {
        /// <summary>
        /// Page.AddFragment puts the pastList of the fragment on top and records each SavedIndex;
        /// PageFragment.Pull makes a fresh copy for pasting again.
        /// </summary>
        public PageFragment Fragment { get; set; }
        public bool Executed { get; set; }
        public IEnumerable<Shape> PrevSelected { get; set; } = new List<Shape>();
    }

    public class ChangeShapeEventArgs : EventArgs
    {
        public bool Executed { get; set; }
        public PageFragment NewShapeFragment { get; set; }
        public List<Shape> OldRemoveList { get; set; } = new List<Shape>();
        public IEnumerable<Shape> PrevSelected { get; set; } = new List<Shape>();
    }

    public class PenEventArgs : EventArgs
    {
        /// <summary>
        /// Keyed by shape reference, because Shape does not override equality; each shape has at
        /// most one entry, so it keeps one old pen.
        /// </summary>
        public Dictionary<Shape, Pen> OldPens { get; set; } = new Dictionary<Shape, Pen>();
        public bool Executed { get; set; }
    }

    public class FontEventArgs : EventArgs
    {
        public Dictionary<Shape, Font> OldFonts { get; set; } = new Dictionary<Shape, Font>();
        public bool Executed { get; set; }
    }

    public class FillEventArgs : EventArgs
    {
        public Dictionary<Shape, Fill> OldFills { get; set; } = new Dictionary<Shape, Fill>();
        public bool Executed { get; set; }
    }
}
