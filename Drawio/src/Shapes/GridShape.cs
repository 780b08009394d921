/*
 * Holds a table shape: Resize builds the column, row and cell collections together, and SetContent
 * puts a shape into one cell and links that shape back to the table. Copying happens in two steps.
 * CopyShape duplicates the structure while the cells still point at the original content, then
 * CopyLinks swaps that content for its copies. CollectDeep walks into the cell contents, so
 * gathering the table also gathers the shapes it draws.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace Drawio.Shapes
{
    /// <summary>
    /// Size of a table column or row: Auto, Star (shares the rest) or Pixel (Value).
    /// </summary>
    public class TrackLength
    {
        public GridUnitType GridUnitType { get; set; } = GridUnitType.Auto;
        public double Value { get; set; }
    }

    public class TableColumn
    {
        public TrackLength Width { get; set; } = new TrackLength();
    }

    public class TableRow
    {
        public TrackLength Height { get; set; } = new TrackLength();
    }

    /// <summary>
    /// Spacing on the four sides of a cell.
    /// </summary>
    public class Spacing
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class TableCell
    {
        public Spacing Padding { get; set; } = new Spacing();
        public object Content { get; set; }
        public HorzAlignment HorzAlignment { get; set; } = HorzAlignment.Stretch;
        public VertAlignment VertAlignment { get; set; } = VertAlignment.Stretch;
    }

    /// <summary>
    /// Table: Cells[column, row] each hold one shape, which is drawn by the table.
    /// </summary>
    public class GridShape : Shape
    {
        public List<TableColumn> Columns { get; set; } = new List<TableColumn>();
        public List<TableRow> Rows { get; set; } = new List<TableRow>();
        /// <summary>
        /// Indexed [column, row]. Its dimensions are meant to match Columns.Count and Rows.Count,
        /// and only Resize sets all three together.
        /// </summary>
        public TableCell[,] Cells { get; set; } = new TableCell[0, 0];

        /// <summary>
        /// Makes an empty columns x rows table.
        /// </summary>
        public void Resize(int columns, int rows)
        {
            // Replaces everything, keeping no existing sizes or contents. For example, Resize(3,
            // 2) gives 3 Auto columns, 2 Auto rows and 6 empty Stretch-aligned cells.
            Columns = Enumerable.Range(0, columns).Select(_ => new TableColumn()).ToList();
            Rows = Enumerable.Range(0, rows).Select(_ => new TableRow()).ToList();
            Cells = new TableCell[columns, rows];
            for (int c = 0; c < columns; c++)
                for (int r = 0; r < rows; r++)
                    Cells[c, r] = new TableCell();
        }

        public void SetContent(int column, int row, Shape content)
        {
            Cells[column, row].Content = content;
            // A non-null Grid marks the shape as drawn by a table, so Stencil.Selected leaves it
            // out of the top-level shapes.
            content.Grid = this;
        }

        public override Shape CopyShape()
        {
            var c = (GridShape)base.CopyShape();
            // Track lengths are rebuilt value by value, so resizing the copy's columns or rows
            // leaves the original unchanged.
            c.Columns = Columns.Select(x => new TableColumn { Width = new TrackLength { GridUnitType = x.Width.GridUnitType, Value = x.Width.Value } }).ToList();
            c.Rows = Rows.Select(x => new TableRow { Height = new TrackLength { GridUnitType = x.Height.GridUnitType, Value = x.Height.Value } }).ToList();
            c.Cells = new TableCell[Cells.GetLength(0), Cells.GetLength(1)];
            for (int i = 0; i < Cells.GetLength(0); i++)
                for (int j = 0; j < Cells.GetLength(1); j++)
                {
                    var s = Cells[i, j];
                    // Padding is cloned, but Content still refers to the original shape until
                    // CopyLinks remaps it.
                    c.Cells[i, j] = s == null ? null : new TableCell
                    {
                        Padding = new Spacing { Left = s.Padding.Left, Top = s.Padding.Top, Right = s.Padding.Right, Bottom = s.Padding.Bottom },
                        Content = s.Content,
                        HorzAlignment = s.HorzAlignment,
                        VertAlignment = s.VertAlignment
                    };
                }
            return c;
        }

        public override void CopyLinks(Shape copy, System.Func<Shape, Shape> map)
        {
            base.CopyLinks(copy, map);
            var c = (GridShape)copy;
            foreach (var cell in c.Cells)
                if (cell?.Content is Shape s)
                    cell.Content = map(s) ?? s;
        }

        internal override void CollectDeep(List<Shape> list)
        {
            // Returning early when already listed means a shape reached by more than one path is
            // walked only once.
            if (list.Contains(this))
                return;
            base.CollectDeep(list);
            foreach (var cell in Cells)
                if (cell?.Content is Shape s)
                    s.CollectDeep(list);
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
