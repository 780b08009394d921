using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Commands;
using Drawio.Common;
using Drawio.Media;
using Drawio.Shapes;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
    public partial class DrawingEditor
    {
        #region command helpers
        /// <summary>
        /// An undoable edit of the active page: redo and undo first bring its page forward.
        /// </summary>
        protected internal EditCommand PageEdit(string title, Func<IEnumerable<object>> touched, Action doIt, Action<bool> notify)
        {
            return new EditCommand(this, title, touched, doIt, notify) { Page = activePage };
        }

        internal void SetSelection(IEnumerable<Shape> shapes)
        {
            selected = shapes?.ToList() ?? new List<Shape>();
        }

        /// <summary>
        /// Adds a new shape (with its attached shapes) to the active page as one undoable step;
        /// when select is set the new shape becomes the selection.
        /// </summary>
        protected void AddNewShape(Shape shape, string title, bool select = true)
        {
            var page = activePage;
            var prev = selected.ToList();
            PushCommand(PageEdit(title, () => new object[] { page.Shapes }.Concat(Deep(new[] { shape })),
                () => AddToPage(page, shape),
                done =>
                {
                    SetSelection(done ? (select ? new List<Shape> { shape } : prev) : prev);
                    RaiseShapeAdded(new ShapeEventArgs { Shape = shape, Executed = done, PrevSelected = prev });
                }));
        }

        /// <summary>
        /// Puts a shape and its attached shapes at the top of the page.
        /// </summary>
        internal static void AddToPage(Page page, Shape shape)
        {
            foreach (var s in Deep(new[] { shape }))
            {
                s.Owner = page;
                if (!page.Shapes.Contains(s))
                    page.Shapes.Add(s);
            }
        }
        #endregion

        #region draw
        public void DrawRectangle(double x, double y, double w, double h, bool select, int radiusX, int radiusY)
        {
            var shape = new RectShape(x, y, w, h);
            Style(shape);
            AddNewShape(shape, Strings.CmdDrawRectangle, select);
        }

        public void DrawEllipse(double x, double y, double w, double h, bool select)
        {
            var shape = new ElliShape(x, y, w, h);
            Style(shape);
            AddNewShape(shape, Strings.CmdDrawEllipse, select);
        }

        /// <summary>
        /// A line through the points given as x0, y0, x1, y1, ...
        /// </summary>
        public void DrawLine(double[] coords)
        {
            if (coords == null || coords.Length < 4)
                return;
            var points = new List<_Point>();
            for (int i = 0; i + 1 < coords.Length; i += 2)
                points.Add(new _Point(coords[i], coords[i + 1]));
            var shape = new LineShape(points);
            Style(shape);
            AddNewShape(shape, Strings.CmdDrawLine);
        }

        /// <summary>
        /// Ctrl-drag from an end of the selected line: the line goes on to the point.
        /// </summary>
        public void BuildLine(_Point pt, int fromId)
        {
            if (!(selected.FirstOrDefault() is LineShape line) || pt == null)
                return;
            PushCommand(PageEdit(Strings.CmdExtendLine, () => new object[] { line },
                () => line.AddPoint(pt, fromId),
                done => RaiseShapeModified(new ShapeEventArgs { Shape = line, Executed = done, PrevSelected = null })));
        }

        /// <summary>
        /// A vertex of the selected line is dragged to a new place.
        /// </summary>
        public void ModifyLine(_Point pt, int id)
        {
            if (!(selected.FirstOrDefault() is LineShape line) || pt == null)
                return;
            PushCommand(PageEdit(Strings.CmdChangeLine, () => new object[] { line },
                () => line.MovePoint(id, pt),
                done => RaiseShapeModified(new ShapeEventArgs { Shape = line, Executed = done, PrevSelected = null })));
        }

        /// <summary>
        /// A text in the active font with its top-left corner at (x, y).
        /// </summary>
        public void DrawText(double x, double y, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var shape = new TextShape(x, y, text, ActiveFont.Clone());
            shape.Pen = ActivePen.Clone();
            Measure(shape);
            AddNewShape(shape, Strings.CmdDrawText);
        }

        /// <summary>
        /// New text for a text shape; its size follows the text.
        /// </summary>
        public void UpdateText(TextShape shape, string text, TextMeter meter)
        {
            if (shape == null || text == null || text == shape.text)
                return;
            PushCommand(PageEdit(Strings.CmdChangeText, () => new object[] { shape },
                () =>
                {
                    shape.text = text;
                    Measure(shape, meter);
                },
                done => RaiseTextModified(new TextEventArgs { Shape = shape, Executed = done })));
        }

        private void Measure(TextShape shape, TextMeter meter = null)
        {
            shape.Measure(meter ?? TextMeter ?? drawing.TextMeter);
        }

        /// <summary>
        /// A new shape gets copies of the active pen and fill.
        /// </summary>
        private void Style(Shape shape)
        {
            shape.Pen = ActivePen.Clone();
            shape.Fill = ActiveFill.Clone();
        }
        #endregion
    }
}
