using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Commands;
using Drawio.Media;
using Drawio.Shapes;
using Drawio.Stencils;

namespace Drawio
{
    /// <summary>
    /// Edits the pages of a drawing. Every change of the document is a Command on the
    /// CommandStack, and raises the events the Drawbox (Driver) and the panels follow, on do,
    /// undo and redo alike.
    /// </summary>
    public partial class DrawingEditor
    {
        /// <summary>
        /// The edited document.
        /// </summary>
        public Drawing drawing;

        /// <summary>
        /// The selected top-level shapes of the active page, in the order they were selected.
        /// </summary>
        protected List<Shape> selected = new List<Shape>();

        // The selection each page had when it was left; it comes back when the page is shown again.
        private readonly Dictionary<Page, List<Shape>> pageStates = new Dictionary<Page, List<Shape>>();
        private Page activePage;
        private bool isModified;
        private List<string> availableFontNames;
        private Font activeFont;
        private Pen activePen;
        private Fill activeFill;

        public DrawingEditor(Drawing drawing, int cmdStackCapacity)
        {
            this.drawing = drawing ?? throw new ArgumentNullException(nameof(drawing));
            CommandStack = new CommandStack(cmdStackCapacity);
            // Any change of the history (push, undo, redo) may change the modified state; the
            // setter decides (the module's editor compares with its save point).
            CommandStack.OnChanged += (s, e) => IsModified = true;
            activePage = drawing.Pages.FirstOrDefault();
        }

        #region events
        public event EventHandler<PageEventArgs> OnPageAdded;
        public event EventHandler<PageEventArgs> OnPageDeleted;
        public event EventHandler<PageEventArgs> OnPagePropertiesChanged;
        public event EventHandler<PageChangeEventArgs> OnActivePageChanged;
        public event EventHandler<ShapeEventArgs> OnShapeAdded;
        public event EventHandler<ShapeEventArgs> OnShapesGrouped;
        public event EventHandler<ShapeEventArgs> OnShapesUngrouped;
        public event EventHandler<ShapeEventArgs> OnShapeModified;
        public event EventHandler<ShapeEventArgs> OnShapeOrdered;
        public event EventHandler<PasteEventArgs> OnPasted;
        public event EventHandler<SelectEventArgs> OnSelected;
        public event EventHandler<ShapesMoveEventArgs> OnShapesMoved;
        public event EventHandler<ShapesSizeEventArgs> OnShapesSized;
        public event EventHandler<ShapesDeletedEventArgs> OnShapesDeleted;
        public event EventHandler<TextEventArgs> OnTextModified;
        public event EventHandler<JackEventArgs> OnJackAdded;
        public event EventHandler<JackEventArgs> OnJackDeleted;
        public event EventHandler<ConnShape> OnConnResized;
        public event EventHandler<ConnShape> OnConnDeleted;
        public event EventHandler<ConnShape> OnInversionOn;
        public event EventHandler<ConnShape> OnInversionOff;
        public event EventHandler<ShapesEventArgs> OnShapesAligned;
        public event EventHandler<PenEventArgs> OnPenChanged;
        public event EventHandler<FontEventArgs> OnFontChanged;
        public event EventHandler<FillEventArgs> OnFillChanged;
        public event EventHandler<ShapesAngleEventArgs> OnShapesRotated;
        public event EventHandler<ChangeShapeEventArgs> OnShapeChanged;
        public event EventHandler OnModified;
        public event EventHandler OnActivePenChanged;
        public event EventHandler OnActiveFillChanged;
        public event EventHandler OnActiveFontChanged;

        internal void RaisePageAdded(PageEventArgs e) => OnPageAdded?.Invoke(this, e);
        internal void RaisePageDeleted(PageEventArgs e) => OnPageDeleted?.Invoke(this, e);
        internal void RaisePagePropertiesChanged(PageEventArgs e) => OnPagePropertiesChanged?.Invoke(this, e);
        internal void RaiseShapeAdded(ShapeEventArgs e) => OnShapeAdded?.Invoke(this, e);
        internal void RaiseShapesGrouped(ShapeEventArgs e) => OnShapesGrouped?.Invoke(this, e);
        internal void RaiseShapesUngrouped(ShapeEventArgs e) => OnShapesUngrouped?.Invoke(this, e);
        internal void RaiseShapeModified(ShapeEventArgs e) => OnShapeModified?.Invoke(this, e);
        internal void RaiseShapeOrdered(ShapeEventArgs e) => OnShapeOrdered?.Invoke(this, e);
        internal void RaisePasted(PasteEventArgs e) => OnPasted?.Invoke(this, e);
        internal void RaiseShapesMoved(ShapesMoveEventArgs e) => OnShapesMoved?.Invoke(this, e);
        internal void RaiseShapesSized(ShapesSizeEventArgs e) => OnShapesSized?.Invoke(this, e);
        internal void RaiseShapesDeleted(ShapesDeletedEventArgs e) => OnShapesDeleted?.Invoke(this, e);
        internal void RaiseTextModified(TextEventArgs e) => OnTextModified?.Invoke(this, e);
        internal void RaiseJackAdded(JackEventArgs e) => OnJackAdded?.Invoke(this, e);
        internal void RaiseJackDeleted(JackEventArgs e) => OnJackDeleted?.Invoke(this, e);
        internal void RaiseConnResized(ConnShape c) => OnConnResized?.Invoke(this, c);
        internal void RaiseConnDeleted(ConnShape c) => OnConnDeleted?.Invoke(this, c);
        internal void RaiseInversion(ConnShape c, bool on)
        {
            if (on)
                OnInversionOn?.Invoke(this, c);
            else
                OnInversionOff?.Invoke(this, c);
        }
        internal void RaiseShapesAligned(ShapesEventArgs e) => OnShapesAligned?.Invoke(this, e);
        internal void RaisePenChanged(PenEventArgs e) => OnPenChanged?.Invoke(this, e);
        internal void RaiseFontChanged(FontEventArgs e) => OnFontChanged?.Invoke(this, e);
        internal void RaiseFillChanged(FillEventArgs e) => OnFillChanged?.Invoke(this, e);
        internal void RaiseShapesRotated(ShapesAngleEventArgs e) => OnShapesRotated?.Invoke(this, e);
        internal void RaiseShapeChanged(ChangeShapeEventArgs e) => OnShapeChanged?.Invoke(this, e);

        protected void RaiseModified() => OnModified?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Tells the views the selection changed; byOne marks the first shape as the current one.
        /// </summary>
        protected internal void RaiseSelected(bool byOne = false)
            => OnSelected?.Invoke(this, new SelectEventArgs { Selected = selected.ToList(), ByOne = byOne });
        #endregion

        #region state
        public CommandStack CommandStack { get; }

        /// <summary>
        /// The document differs from its saved state.
        /// </summary>
        public virtual bool IsModified
        {
            get => isModified;
            protected set
            {
                isModified = value;
                RaiseModified();
            }
        }

        /// <summary>
        /// While debugging the page is only shown, not edited.
        /// </summary>
        public bool DebugMode { get; set; }

        public bool SnapToGrid { get; set; }

        public int GridStep => drawing.GridStep;

        /// <summary>
        /// Measures a text in a font; set by the Drawbox that shows this editor.
        /// </summary>
        public TextMeter TextMeter { get; set; }

        public ActialBoundPosition ActialBoundPosition { get; set; }

        public ActialCenterPosition ActialCenterPosition { get; set; }

        /// <summary>
        /// The page shown and edited. Changing it keeps the selection of the page left and gives
        /// back the one of the page shown.
        /// </summary>
        public Page ActivePage
        {
            get => activePage;
            set
            {
                if (value == null || value == activePage)
                    return;
                var prev = activePage;
                if (activePage != null)
                    pageStates[activePage] = selected.ToList();
                activePage = value;
                selected = pageStates.TryGetValue(value, out var sel) ? sel.Where(s => value.Shapes.Contains(s)).ToList() : new List<Shape>();
                OnActivePageChanged?.Invoke(this, new PageChangeEventArgs { CurrPage = value, PrevPage = prev });
            }
        }

        /// <summary>
        /// Forgets the selection of every page (e.g. when debugging starts).
        /// </summary>
        public void PageStatesClearSelected()
        {
            pageStates.Clear();
            Unselect();
        }

        public ShapeCollection Selected => new ShapeCollection(selected);
        #endregion

        #region history
        /// <summary>
        /// Does the command and records it for undo.
        /// </summary>
        public void PushCommand(Command command)
        {
            if (command == null)
                return;
            CommandStack.Push(command);
        }

        public bool CanUndo(int count = 1) => CommandStack.CanUndo(count);

        public bool CanRedo(int count = 1) => CommandStack.CanRedo(count);

        public bool UndoCanExecute => CommandStack.CanUndo(1);

        public bool RedoCanExecute => CommandStack.CanRedo(1);

        public void Undo(int count) => CommandStack.Undo(count);

        public void Redo(int count) => CommandStack.Redo(count);

        /// <summary>
        /// Marks the current state as saved.
        /// </summary>
        public void Save() => IsModified = false;
        #endregion

        #region grid
        /// <summary>
        /// Rounds value to the nearest multiple of the grid step (half away from zero) when
        /// snapping is on.
        /// </summary>
        public void Arrange(ref double value)
        {
            if (!SnapToGrid || GridStep <= 1)
                return;
            value = Math.Sign(value) * Math.Floor(Math.Abs(value) / GridStep + 0.5) * GridStep;
        }

        /// <summary>
        /// Like Arrange, but onto the middle between two grid lines.
        /// </summary>
        public void ArrangeMiddle(ref double value)
        {
            if (!SnapToGrid || GridStep <= 1)
                return;
            double half = GridStep / 2.0;
            value -= half;
            Arrange(ref value);
            value += half;
        }

        /// <summary>
        /// Limits a move of the selection so that its bound stays inside the page; the raw
        /// offsets are limited the same way.
        /// </summary>
        public void CheckBorders(ref double dx, ref double dy, ref double rawx, ref double rawy)
        {
            if (selected.Count == 0 || activePage == null)
                return;
            Rect b = PageFragment.CalcBound(selected);
            Limit(ref dx, b.X, b.X + b.Width, activePage.Width);
            Limit(ref dy, b.Y, b.Y + b.Height, activePage.Height);
            Limit(ref rawx, b.X, b.X + b.Width, activePage.Width);
            Limit(ref rawy, b.Y, b.Y + b.Height, activePage.Height);
        }

        private static void Limit(ref double d, double low, double high, double max)
        {
            if (low + d < 0)
                d = -low;
            if (high + d > max)
                d = max - high;
        }
        #endregion
    }
}
