/*
 * Connects the drawing editor model to three stacked Avalonia canvases: a background/grid canvas,
 * a drawing canvas painted by the render object, and a mark canvas where the marker shows
 * selection anchors. Editor events raised after a command runs or is undone land in the private
 * handlers here. Each handler mirrors the change into render and marker; when the event's Executed
 * flag is false it applies the inverse. Mouse and keyboard input flows the other way. MouseDown
 * picks an edit mode and the tools for the drag, MouseMove feeds aligned and clamped deltas to
 * those tools, and MouseUp commits the result through editor calls. So the three mouse calls must
 * come in order for each gesture.
 */
using System;
using System.Collections.Generic;
using Drawio.Media;
using Drawio.Shapes;
using Drawio.Tools;
using Drawio.Stencils;

using Avalonia.Input;
using Avalonia.Controls;
using Drawio;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia;
using Avalonia.Collections;
using System.Linq;

namespace Drawio
{
    /// <summary>
    /// Управляет графическим редактором.
    /// </summary>
    public sealed class Driver : IDriver
    {
        /// <summary>
        /// Order matters: CurrentTool starts at index 0 and GetGroupTool reads index 4, both fixed
        /// by the Add calls in the constructor.
        /// </summary>
        private readonly List<Tool> tools = new List<Tool>();
        /// <summary>
        /// Tools gathered at MouseDown, one per selected shape in selection order. MouseMove and
        /// MouseUp index this list by walking the selection in the same order, so the selection
        /// must not change during a drag.
        /// </summary>
        private readonly List<Tool> tmpTools = new List<Tool>();

        private readonly SelectTool selectTool;
        internal readonly ConnTool connTool;
        /// <summary>
        /// Background state read by DrawBackground; changing either through its property redraws
        /// the grid canvas at once.
        /// </summary>
        private bool gridVisible;
        private GridStyle gridStyle;

        internal readonly DrawingEditor editor;
        internal readonly Marker marker;
        internal readonly Render render;

        internal readonly Canvas gridCanvas;
        internal readonly Canvas drawCanvas;
        internal readonly Canvas markCanvas;

        private Tool currentTool;
        /// <summary>
        /// Gesture chosen in MouseDown, read by MouseMove and MouseUp, and reset to None at the end
        /// of MouseUp.
        /// </summary>
        private EditMode mode;

        /// <summary>
        /// Drag state. startX/startY hold the press point. rawx/rawy hold the unaligned offset from
        /// it. moveDx/moveDy hold the offset after grid alignment, snapping and border clamping.
        /// </summary>
        internal double moveDx, moveDy, startX, startY, rawx, rawy;


        public event EventHandler<string> OnCursorPos;

        

        /// <summary>
        /// Raises OnCursorPos with the given text; with no subscribers the null-conditional call
        /// does nothing.
        /// </summary>
        internal void RaiseOnCursorPos(string text)
        {
            OnCursorPos?.Invoke(this, text);
        }

        /// <summary>
        /// Only the first five arguments are checked for null; editBox goes straight to the text
        /// tool.
        /// </summary>
        public Driver(DrawingEditor editor, Render render, Canvas gridCanvas, Canvas drawCanvas, Canvas markCanvas, TextBox editBox)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            this.render = render ?? throw new ArgumentNullException(nameof(render));
            this.gridCanvas = gridCanvas ?? throw new ArgumentNullException(nameof(gridCanvas));
            this.drawCanvas = drawCanvas ?? throw new ArgumentNullException(nameof(drawCanvas));
            this.markCanvas = markCanvas ?? throw new ArgumentNullException(nameof(markCanvas));


            // The marker draws on the mark canvas and gets this driver. It is created before the
            // tools, which are also given this driver.
            marker = new Marker(markCanvas, this);
            this.render.Page = editor.ActivePage;
            // The default font size and face become the text tool's starting font.
            Media.Font font = editor.GetDefaultFont();

            tools.Add(selectTool = new SelectTool(this));
            tools.Add(connTool = new ConnTool(this));
            tools.Add(new RectTool(this));
            tools.Add(new ElliTool(this));
            tools.Add(new GroupTool(this));
            tools.Add(new TextTool(this, editBox, font.Size, font.Face));
            tools.Add(new JackTool(this));
            tools.Add(new LineTool(this));
            tools.Add(new GridTool(this));
            tools.Add(new JumpSrcTool(this));
            tools.Add(new JumpDstTool(this));
            tools.Add(new HubTool(this));


            // Index 0 is the select tool, so a new driver starts in selection mode.
            currentTool = tools[0];

            // Every editor notification is routed to a handler below that keeps render and marker
            // in step with the model, for both execute and undo.
            this.editor.OnPageAdded += OnPageAdded;
            this.editor.OnPageDeleted += OnPageDeleted;
            this.editor.OnPagePropertiesChanged += OnPagePropertiesChanged;
            this.editor.OnShapeAdded += OnShapeAdded;
            this.editor.OnPasted += OnPasted;
            this.editor.OnActivePageChanged += OnPageChanged;
            this.editor.OnSelected += OnSelected;
            this.editor.OnShapesMoved += OnShapesMoved;
            this.editor.OnShapesSized += OnShapesSized;
            this.editor.OnShapesDeleted += OnShapesDeleted;
            this.editor.OnShapesGrouped += OnShapesGrouped;
            this.editor.OnShapesUngrouped += OnShapesUngrouped;
            this.editor.OnTextModified += OnTextUpdated;
            this.editor.OnJackAdded += OnJackAdded;
            this.editor.OnJackDeleted += OnJackDeleted;
            this.editor.OnShapeModified += OnShapeUpdated;
            this.editor.OnConnResized += OnConnResized;
            this.editor.OnConnDeleted += OnConnDeleted;
            this.editor.OnInversionOn += OnInversionOn;
            this.editor.OnInversionOff += OnInversionOff;
            this.editor.OnShapeOrdered += OnShapeOrdered;
            this.editor.OnShapesAligned += OnShapesAligned;
            this.editor.OnPenChanged += OnPenChanged;
            this.editor.OnFontChanged += OnFontChanged;
            this.editor.OnFillChanged += OnFillChanged;
            this.editor.OnShapesRotated += OnShapesRotated;
            this.editor.OnShapeChanged += OnShapeChanged;

            // Sizes all three canvases to the active page and draws the background; a null active
            // page throws here.
            Resize(editor.ActivePage);
        }

        private void OnPagePropertiesChanged(object sender, PageEventArgs e)
        {
            // Marks are cleared before resizing, since new page dimensions can leave old anchor
            // positions meaningless.
            marker.UnselectAll();
            Resize(e.Page);
        }


        /// <summary>
        /// Текущий инструмент.
        /// </summary>
        public Tool CurrentTool => currentTool;

        public GroupTool GetGroupTool()
        {
            // Relies on GroupTool being the fifth tool added in the constructor; the cast yields
            // null if that order changes.
            return tools[4] as GroupTool;
        }

        private void OnShapesRotated(object sender, ShapesAngleEventArgs e)
        {
            // Every affected shape, nested ones included, is redrawn, but only the top-level
            // selection list is re-marked.
            e.DeepList.ForEach(s => render.Update(s));
            marker.Select(e.SelList);
        }

        private void OnFillChanged(object sender, FillEventArgs e)
        {
            // Only the keys of OldFills are used: they are the shapes whose fill changed, and each
            // is redrawn.
            foreach (var entry in e.OldFills)
            {
                Shape current = entry.Key;

                render.Update(current);

            }
        }

        private void OnFontChanged(object sender, FontEventArgs e)
        {
            foreach (var entry in e.OldFonts)
            {
                Shape current = entry.Key;

                render.Update(current);
                // Only top-level shapes, those with no group and no parent, get marks, so a change
                // inside a group does not select the inner shape.
                if (current.Group == null && current.Parent == null)
                    marker.Select(current);


            }
        }

        private void OnPenChanged(object sender, PenEventArgs e)
        {
            foreach (var entry in e.OldPens)
            {
                Shape current = entry.Key;

                render.Update(current);

            }

        }

        private void OnShapeOrdered(object sender, ShapeEventArgs e)
        {
            render.OrderShape(e.Shape);
        }


        /// <summary>
        /// Redraws aligned shapes and everything attached to them, then re-marks the aligned set.
        /// When aligned one at a time, the first shape is passed to the marker as the reference.
        /// </summary>
        private void OnShapesAligned(object sender, ShapesEventArgs e)
        {
            marker.UnselectAll();
            e.Deeps.ForEach(s =>
            {
                render.Update(s);
                JackShape js = s as JackShape;
                // A jack's connectors follow it, so they are redrawn unless they are already in
                // the aligned list. Inversions are redrawn always, and the hubs at each
                // connector's source jack are refreshed.
                if (js != null && js.conns != null)
                {
                    foreach (ConnShape conn in js.conns)
                    {
                        if (!e.Deeps.Contains(conn))
                            render.Update(conn);
                        if (conn.inversion != null)
                            render.Update(conn.inversion);
                    }
                    if (js.conns != null && js.conns.Count > 0)
                        js.conns.ForEach(c => render.HubsUpdate(c.srcJack));
                }
            });
            marker.Select(e.Shapes, e.ByOne ? e.Shapes[0] : null);

        }


        public void PrepareDebug()
        {
            marker.UnselectAll();
        }

        private void OnInversionOn(object sender, ConnShape e)
        {
            render.InversionOn(e);
        }

        private void OnInversionOff(object sender, ConnShape e)
        {
            render.InversionOff(e);
        }


        private void OnConnResized(object sender, ConnShape e)
        {
            // Hub positions at the source jack are recomputed before drawing, so both the
            // connector and the hubs use the new geometry.
            ShapeTools.SetHubsPositions(e.srcJack);
            render.Update(e);
            e.Childs?.ForEach(c => render.Update(c));
            render.HubsUpdate(e.srcJack);
            marker.Select(e);
        }


        /// <summary>
        /// Only the hubs of the source jack are recomputed and redrawn; removing the connector
        /// itself is left to other handlers.
        /// </summary>
        private void OnConnDeleted(object sender, ConnShape e)
        {
            ShapeTools.SetHubsPositions(e.srcJack);
            render.HubsUpdate(e.srcJack);

        }

        /// <summary>
        /// This and the next two methods pass the current selection, as a list, to the matching
        /// render method; with nothing selected they do nothing.
        /// </summary>
        public void StoreTryChangeFillColor()
        {
            if (editor.Selected.Count() > 0)
                render.StoreTryChangeFillColor(editor.Selected.ToList());
        }

        public void TryChangeFillColor(Avalonia.Media.Color color)
        {
            if (editor.Selected.Count() > 0)
                render.TryChangeFillColor(color, editor.Selected.ToList());
        }

        public void RestoreTryChangeFillColor()
        {
            if (editor.Selected.Count() > 0)
                render.RestoreTryChangeFillColor(editor.Selected.ToList());
        }


        /// <summary>
        /// Each read wraps the render method in a new delegate instance.
        /// </summary>
        public TextMeter GetTextSize => new TextMeter(render.GetTextSize);

        public ActialCenterPosition GetActialCenterPosition => new ActialCenterPosition(render.GetActialCenterPosition);
        public ActialBoundPosition GetActialBoundPosition => new ActialBoundPosition(render.GetActialBoundPosition);
        /// <summary>
        ///  Признак нажатия кнопки шифт на клавиатуре.
        /// </summary>
        public bool IsShiftKeyPressed { get; set; }

        internal bool IsCtrlKeyPressed { get; set; }

        private void OnShapeUpdated(object sender, ShapeEventArgs e)
        {

            render.Update(e.Shape);
            marker.Select(e.Shape);

        }


        /// <summary>
        /// Executed shows the new page with no marks. Undo returns to the page that was active
        /// before and re-marks the editor's selection there.
        /// </summary>
        private void OnPageAdded(object sender, PageEventArgs e)
        {
            if (e.Executed)
            {
                render.Page = e.Page;
                marker.UnselectAll();
            }
            else
            {
                render.Page = e.PrevPage;
                marker.Select(editor.Selected);
            }
        }

        /// <summary>
        /// The mirror image of OnPageAdded. After a delete the previous page is shown with its
        /// selection; undoing it shows the restored page with no marks.
        /// </summary>
        private void OnPageDeleted(object sender, PageEventArgs e)
        {
            if (e.Executed)
            {
                render.Page = e.PrevPage;
                marker.Select(editor.Selected);
            }
            else
            {
                render.Page = e.Page;
                marker.UnselectAll();
            }
        }

        private void OnTextUpdated(object sender, TextEventArgs e)
        {
            render.Update(e.Shape);
            if (e.Shape.Group == null)
                marker.Select(e.Shape);
        }

        /// <summary>
        /// Executed removes the group shape from the render and marks whatever the editor now has
        /// selected. Undo puts the group back at its index in its owner's shape list, so z-order is
        /// kept, and marks it.
        /// </summary>
        private void OnShapesUngrouped(object sender, ShapeEventArgs e)
        {
            if (e.Executed)
            {
                render.Remove(e.Shape);
                marker.Select(editor.Selected);
            }
            else
            {
                int index = e.Shape.Owner.Shapes.IndexOf(e.Shape);
                render.Insert(e.Shape, index);
                marker.Select(e.Shape);
            }
        }

        /// <summary>
        /// The reverse of OnShapesUngrouped: the new group is inserted at its own index and
        /// selected, and undo removes it and restores the earlier selection. Both paths end with a
        /// full redraw.
        /// </summary>
        private void OnShapesGrouped(object sender, ShapeEventArgs e)
        {
            if (e.Executed)
            {
                int index = e.Shape.Owner.Shapes.IndexOf(e.Shape);
                render.Insert(e.Shape, index);
                marker.Select(e.Shape);
            }
            else
            {
                render.Remove(e.Shape);
                marker.Select(e.PrevSelected);
            }
            render._FullRedraw();

        }

        private void OnShapesDeleted(object sender, ShapesDeletedEventArgs e)
        {
            if (e.Executed)
            {
                // A deleted connector whose source jack belongs to a JumpDstShape also causes a
                // redraw of the first child of that jump's source, read as a TextShape.
                e.DelList.ForEach(s =>
                {
                    ConnShape cs = s as ConnShape;
                    if (cs != null)
                    {
                        JumpDstShape jump = cs.srcJack.Parent as JumpDstShape;
                        if (jump != null)
                        {
                            TextShape ts = jump.SrcJump.Childs[0] as TextShape;
                            if (ts != null)
                                render.Update(ts);
                        }
                    }
                    // Removal happens after that redraw, for every deleted shape, connector or
                    // not.
                    render.Remove(s);
                });
                marker.UnselectAll();
            }
            else
            {
                e.DelList.ForEach(s =>
                {
                    ConnShape cs = s as ConnShape;
                    if (cs != null)
                    {
                        JumpDstShape jump = cs.srcJack.Parent as JumpDstShape;
                        if (jump != null)
                        {

                            TextShape ts = jump.SrcJump.Childs[0] as TextShape;
                            if (ts != null)
                                render.Update(ts);
                        }
                    }
                    // Undo puts each shape back at its SavedIndex, so the drawing order matches
                    // the order before the delete.
                    render.Insert(s, s.SavedIndex);
                });
                marker.Select(e.SelList);
            }
        }

        /// <summary>
        /// Redraws each resized shape and, for jacks, their connectors and any inversions. Unlike
        /// the move and align handlers, this one neither skips connectors already in the list nor
        /// refreshes hubs.
        /// </summary>
        private void OnShapesSized(object sender, ShapesSizeEventArgs e)
        {
            e.DeepList.ForEach(s =>
            {
                render.Update(s);
                JackShape js = s as JackShape;
                if (js != null && js.conns != null)
                    js.conns.ForEach(conn => { render.Update(conn); if (conn.inversion != null) render.Update(conn.inversion); });
            });

            marker.Select(e.SelList);
        }

        private void OnShapesMoved(object sender, ShapesMoveEventArgs e)
        {

            // Same redraw chain as OnShapesAligned: moved shapes, their jack connectors unless
            // already in the list, inversions, and the source-jack hubs. The marks are kept rather
            // than cleared first.
            e.DeepList.ForEach(s =>
            {
                render.Update(s);
                JackShape js = s as JackShape;
                if (js != null && js.conns != null)
                {
                    foreach (ConnShape conn in js.conns)
                    {
                        if (!e.DeepList.Contains(conn))
                            render.Update(conn);
                        if (conn.inversion != null)
                            render.Update(conn.inversion);
                    }
                    if (js.conns != null && js.conns.Count > 0)
                        js.conns.ForEach(c => render.HubsUpdate(c.srcJack));
                }
            });
            marker.Select(e.SelList);
        }

        private void OnSelected(object sender, SelectEventArgs e)
        {
            // When ByOne is set, the first selected shape goes to the marker as the reference; an
            // empty selection passes null instead of reading index 0.
            marker.Select(e.Selected, e.ByOne ? (e.Selected.Any() ? e.Selected[0] : null) : null);
        }

        private void Resize(Page page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            // All three canvases get the same size so grid, drawing and marks line up. This runs
            // before DrawBackground, which reads gridCanvas.Width and Height.
            gridCanvas.Width = drawCanvas.Width = markCanvas.Width = page.Width;
            gridCanvas.Height = drawCanvas.Height = markCanvas.Height = page.Height;
            DrawBackground();
        }

        private void OnShapeAdded(object sender, ShapeEventArgs e)
        {
            if (e.Executed)
            {
                // Adding or removing a connector also adds or removes its hub, if it has one. It
                // also redraws the source jump's text when the connector starts on a jump
                // destination.
                ConnShape cs = e.Shape as ConnShape;
                if (cs != null)
                {
                    JumpDstShape jump = cs.srcJack.Parent as JumpDstShape;
                    if (jump != null)
                    {
                        TextShape ts = jump.SrcJump.Childs[0] as TextShape;
                        if (ts != null)
                            render.Update(ts);
                    }

                    if (cs.Hub != null)
                        render.Add(cs.Hub);
                }
                else
                {
                    // A JumpDstShape added on its own also redraws the text child of its source
                    // jump.
                    JumpDstShape jump = e.Shape as JumpDstShape;
                    if (jump != null)
                    {
                        TextShape ts = jump.SrcJump.Childs[0] as TextShape;
                        if (ts != null)
                            render.Update(ts);
                    }
                }

                // The shape is added before its children, and then becomes the only marked shape.
                render.Add(e.Shape);
                e.Shape.Childs?.ForEach(c => render.Add(c));
                marker.Select(e.Shape);
            }
            else
            {
                ConnShape cs = e.Shape as ConnShape;
                if (cs != null)
                {
                    JumpDstShape jump = cs.srcJack.Parent as JumpDstShape;
                    if (jump != null)
                    {
                        TextShape ts = jump.SrcJump.Childs[0] as TextShape;
                        if (ts != null)
                            render.Update(ts);
                    }

                    if (cs.Hub != null)
                        render.Remove(cs.Hub);
                }
                else
                {
                    JumpDstShape jump = e.Shape as JumpDstShape;
                    if (jump != null)
                    {
                        TextShape ts = jump.SrcJump.Childs[0] as TextShape;
                        if (ts != null)
                            render.Update(ts);
                    }
                }


                // Undo removes the shape and its children and restores the earlier selection. A
                // null or empty PrevSelected clears all marks instead.
                render.Remove(e.Shape);
                e.Shape.Childs?.ForEach(c => render.Remove(c));
                if (e.PrevSelected != null)
                {
                    if (e.PrevSelected.Count == 0)
                        marker.UnselectAll();
                    else
                        e.PrevSelected.ForEach(s => marker.Select(s));
                }
                else
                    marker.UnselectAll();
            }
        }

        private void OnPasted(object sender, PasteEventArgs e)
        {
            if (e.Executed)
            {
                // Executed adds every pasted shape and marks the fragment's selection list, which
                // can differ from the pasted list. Undo removes them and restores the earlier
                // selection.
                e.Fragment.pastList.ForEach(s => render.Add(s));
                marker.Select(e.Fragment.selList);
            }
            else
            {
                e.Fragment.pastList.ForEach(s => render.Remove(s));
                marker.Select(e.PrevSelected);
            }
        }

        private void OnJackAdded(object sender, JackEventArgs e)
        {
            if (e.Executed)
            {
                render.Add(e.Jack);
                e.Jack.Childs?.ForEach(c => render.Add(c));
            }
            else
            {
                render.Remove(e.Jack);
                e.Jack.Childs?.ForEach(c => render.Remove(c));
                // After an undone jack add, marks are cleared only when that jack was the one and
                // only selected shape.
                ShapeCollection sc = editor.Selected;
                if (sc.Count() == 1 && sc.First() == e.Jack)
                {
                    marker.UnselectAll();
                }
            }
            render._FullRedraw();

        }

        private void OnJackDeleted(object sender, JackEventArgs e)
        {
            if (e.Executed)
            {
                render.Remove(e.Jack);
                e.Jack.Childs?.ForEach(c => render.Remove(c));
            }
            else
            {
                render.Add(e.Jack);
                e.Jack.Childs?.ForEach(c => render.Add(c));
            }
        }

        private void OnPageChanged(object sender, PageChangeEventArgs e)
        {
            // Resize runs first so the canvases and background match the new page before the
            // render switches to it.
            Resize(e.CurrPage);
            render.Page = e.CurrPage;
            marker.Select(editor.Selected);
        }


        /// <summary>
        /// Replaces old shapes with a new fragment. Executed inserts the new shapes at their saved
        /// indices and removes the old ones; undo does the reverse and restores the earlier
        /// selection.
        /// </summary>
        private void OnShapeChanged(object sender, ChangeShapeEventArgs e)
        {
            if (e.Executed)
            {
                e.NewShapeFragment.pastList.ForEach(s => render.Insert(s, s.SavedIndex));
                e.OldRemoveList.ForEach(s => render.Remove(s));
                marker.Select(e.NewShapeFragment.selList);
            }
            else
            {
                e.OldRemoveList.ForEach(s => render.Insert(s, s.SavedIndex));
                e.NewShapeFragment.pastList.ForEach(s => render.Remove(s));
                marker.Select(e.PrevSelected);
            }
        }



        public DrawTool DrawTool
        {
            get => currentTool.DrawTool;

            // Deactivates the current tool, then picks the first tool whose DrawTool matches.
            // First throws when none matches. It then applies that tool's cursor to the mark
            // canvas and activates it.
            set
            {
                currentTool?.Deactivate();
                currentTool = tools.Where(t => t.DrawTool == value).First();
                if (currentTool == null)
                    throw new Exception("не найден tool по типу");
                markCanvas.Cursor = currentTool.Cursor;
                currentTool.Activate();
            }
        }

        /// <summary>
        /// Видимость сетки при рисовании.
        /// </summary>
        public bool GridVisible
        {
            get => gridVisible;

            set
            {
                // Each change redraws the whole background, grid included.
                gridVisible = value;
                DrawBackground();
            }
        }

        public GridStyle GridStyle
        {
            get => gridStyle;

            set
            {
                gridStyle = value;
                DrawBackground();
            }
        }



        public bool SnapToGrid
        {
            get => editor.SnapToGrid;
            set => editor.SnapToGrid = value;
        }

        public void AddStencil(Stencil stencil, _Point topLeft)
        {
            // Both top-left coordinates are rounded to the nearest grid step with Arrange before
            // the stencil is placed.
            Arrange(ref topLeft.x);
            Arrange(ref topLeft.y);
            editor.AddStencil(stencil, topLeft);
        }

        /// <summary>
        /// Records Shift and Ctrl state. With a non-empty selection, it moves it one step per arrow
        /// key: one unit, or one grid step when snapping. When border clamping changes the step,
        /// the key press is dropped.
        /// </summary>
        public void KeybrdDown(KeyEventArgs args)
        {
            if (args.Key == Key.LeftShift || args.Key == Key.RightShift)
            {
                IsShiftKeyPressed = true;
            }

            if (args.Key == Key.LeftCtrl || args.Key == Key.RightCtrl)
            {
                IsCtrlKeyPressed = true;
            }

            if (editor.Selected.Count() == 0)
                return;

            // Other keys go through this switch unchanged and leave at the default case of the
            // second switch.
            int step = editor.SnapToGrid ? editor.drawing.GridStep : 1;
            switch (args.Key)
            {
                case Key.Up:
                    moveDy = -step;
                    // With snapping on, the first selected shape turns the requested offset into a
                    // snapped one. The cross axis is then zeroed on the next line, so only the
                    // vertical part is used here.
                    if (editor.SnapToGrid)
                    {
                        var snapped = editor.Selected.First().SnapToGrid(0, -step, editor.drawing.GridStep);
                        moveDx = snapped.x;
                        moveDy = snapped.y;
                    }

                    moveDx = rawx = 0;
                    rawy = moveDy;
                    // old holds the intended step. CheckBorders may shrink it at the page edge,
                    // and any change means nothing moves this time.
                    double old = rawy;
                    editor.CheckBorders(ref moveDx, ref moveDy, ref rawx, ref rawy);
                    if (moveDy != old)
                        return;
                    break;
                case Key.Down:
                    moveDy = step;
                    if (editor.SnapToGrid)
                    {
                        var snapped = editor.Selected.First().SnapToGrid(0, step, editor.drawing.GridStep);
                        moveDx = snapped.x;
                        moveDy = snapped.y;
                    }

                    moveDx = rawx = 0;
                    rawy = moveDy;
                    old = rawy;
                    editor.CheckBorders(ref moveDx, ref moveDy, ref rawx, ref rawy);
                    if (moveDy != old)
                        return;
                    break;
                case Key.Left:
                    moveDx = -step;
                    if (editor.SnapToGrid)
                    {
                        var snapped = editor.Selected.First().SnapToGrid(-step, 0, editor.drawing.GridStep);
                        moveDx = snapped.x;
                        moveDy = snapped.y;
                    }

                    moveDy = rawy = 0;
                    rawx = moveDx;
                    old = rawx;
                    editor.CheckBorders(ref moveDx, ref moveDy, ref rawx, ref rawy);
                    if (moveDx != old)
                        return;
                    break;
                case Key.Right:
                    moveDx = step;
                    if (editor.SnapToGrid)
                    {
                        var snapped = editor.Selected.First().SnapToGrid(step, 0, editor.drawing.GridStep);
                        moveDx = snapped.x;
                        moveDy = snapped.y;
                    }

                    moveDy = rawy = 0;
                    rawx = moveDx;
                    old = rawx;
                    editor.CheckBorders(ref moveDx, ref moveDy, ref rawx, ref rawy);
                    if (moveDx != old)
                        return;
                    break;

            }
            switch (args.Key)
            {
                case Key.Up:
                case Key.Down:
                    // Vertical keys move only along y and horizontal keys only along x, using the
                    // deltas that passed the border check.
                    editor.MoveSelected(0, moveDy);
                    break;
                case Key.Left:
                case Key.Right:
                    editor.MoveSelected(moveDx, 0);
                    break;
                default:
                    return;
            }
        }

        public void KeybrdUp(KeyEventArgs args)
        {
            if (args.Key == Key.LeftShift || args.Key == Key.RightShift)
            {
                IsShiftKeyPressed = false;
            }

            if (args.Key == Key.LeftCtrl || args.Key == Key.RightCtrl)
            {
                IsCtrlKeyPressed = false;
            }
        }

        public void MouseDown(double x, double y)
        {
            // Coordinates are rounded so every later delta in the gesture starts from a whole
            // number.
            x = Math.Round(x);
            y = Math.Round(y);
            // A tool can take the press itself, for example to end an operation in progress. When
            // it does, no drag starts.
            if (currentTool.Finish(x, y))
            {
                mode = EditMode.None;
                return;
            }
            moveDx = moveDy = rawx = rawy = 0;
            // Anchor hits win over body hits. A body hit starts a move unless Ctrl is held;
            // anything else lets the current tool choose the mode.
            mode = marker.HitAnchor(x, y);
            if (mode == EditMode.None)
            {
                if (marker.HitBody(x, y) && !IsCtrlKeyPressed)
                    mode = EditMode.Move;
                else
                    mode = currentTool.GetMode(x, y);
            }
            else if (mode == EditMode.Size)
            {
                // Ctrl on a size anchor of a single shape that accepts building from that anchor
                // id switches to Build mode, starting from that anchor.
                if (IsCtrlKeyPressed && editor.Selected.Count() == 1 && editor.Selected.First().CanBuild(marker.CurrentId))
                {
                    mode = EditMode.Build;
                    currentTool.BuildFromId = marker.CurrentId;
                }
            }

            if (mode == EditMode.Build)
            {
                currentTool.Build(DrawState.Start, x, y);
                marker.HideAnchors();
            }
            else if (mode == EditMode.Draw)
            {
                currentTool.Draw(DrawState.Start, x, y);
            }
            else if (mode == EditMode.Move)
            {
                markCanvas.Cursor = Resource.CrMove;
                marker.HideAnchors();
                startX = x;
                startY = y;
                tmpTools.Clear();
                // Each selected shape gets its own tool from ToolFor, recorded in tmpTools in
                // selection order. A shape with no tool throws before the drag begins.
                foreach (var shape in editor.Selected)
                {
                    Tool t = ToolFor(shape) ?? throw new Exception("t == null");

                    tmpTools.Add(t);
                    t.Move(DrawState.Start, shape, startX, startY, 0, 0);
                }

            }
            else if (mode == EditMode.Size)
            {
                markCanvas.Cursor = marker.ActiveCursor;
                marker.HideAnchors();
                startX = x;
                startY = y;
                tmpTools.Clear();
                foreach (var shape in editor.Selected)
                {
                    Tool t = ToolFor(shape) ?? throw new Exception("t == null");

                    tmpTools.Add(t);
                    t.Size(DrawState.Start, shape, marker.CurrentId, moveDx, moveDy, x, y);
                }
            }
            else if (mode == EditMode.Rotate)
            {
                markCanvas.Cursor = marker.ActiveCursor;
                marker.HideAnchors();
                startX = x;
                startY = y;
                tmpTools.Clear();
                if (marker.CurrentShape != null)
                {
                    // Rotation works on the shape under the marker only, not the whole selection,
                    // so tmpTools holds at most one tool.
                    Tool t = ToolFor(marker.CurrentShape);
                    tmpTools.Add(t);
                    t.Rotate(DrawState.Start, marker.CurrentShape, marker.CurrentId, x, y);
                }
            }
        }

        public void MouseMove(double x, double y)
        {
            // With no drag in progress the tool gets hover feedback only.
            if (mode == EditMode.None)
            {
                currentTool.CursorOver(x, y);
            }
            else if (mode == EditMode.Build)
            {
                currentTool.Build(DrawState.Resume, x, y);
            }
            else if (mode == EditMode.Draw)
            {
                // While drawing, the pointer is clamped to the page, so a new shape cannot extend
                // past 0 or the page width and height.
                x = x < 0 ? 0 : Math.Min(editor.ActivePage.Width, x);
                y = y < 0 ? 0 : Math.Min(editor.ActivePage.Height, y);
                currentTool.Draw(DrawState.Resume, x, y);
            }
            else if (mode == EditMode.Move)
            {
                // The raw offset is kept unaligned for text moves and for the tools. The aligned
                // copy is moved to the grid by Arrange and, when snapping, corrected by the first
                // selected shape's size-port offset.
                rawx = x - startX;
                rawy = y - startY;

                moveDx = rawx;
                moveDy = rawy;

                Arrange(ref moveDx);
                Arrange(ref moveDy);

                if (editor.SnapToGrid && editor.Selected.Any())
                {
                    var tp = editor.Selected.First().GetSizePort(marker.CurrentId, editor.drawing.GridStep);
                    double dx = tp.x;
                    double dy = tp.y;
                    moveDx -= dx;
                    moveDy -= dy;
                }

                int index = 0;

                // Clamping at the page edge can change both the aligned and the raw offsets before
                // the tools see them.
                editor.CheckBorders(ref moveDx, ref moveDy, ref rawx, ref rawy);

                foreach (var shape in editor.Selected)
                {
                    tmpTools[index].Move(DrawState.Resume, shape, moveDx, moveDy, rawx, rawy);
                    index++;
                }
            }
            else if (mode == EditMode.Size)
            {
                // Unlike Draw, this uses <= 0, but both map any non-positive coordinate to 0.
                x = x <= 0 ? 0 : Math.Min(x, editor.ActivePage.Width);
                y = y <= 0 ? 0 : Math.Min(y, editor.ActivePage.Height);
                moveDx = x - startX;
                moveDy = y - startY;

                Arrange(ref moveDx);
                Arrange(ref moveDy);
                if (editor.SnapToGrid && editor.Selected.Any())
                {
                    var tp = editor.Selected.First().GetSizePort(marker.CurrentId, editor.drawing.GridStep);
                    double dx = tp.x;
                    double dy = tp.y;
                    moveDx -= dx;
                    moveDy -= dy;
                }

                if (editor.Selected.Count() > 0)
                {
                    int index = 0;
                    // For a rotated first shape, the screen-space delta is turned by the negative
                    // angle into the shape's own axes, so resize handles follow the rotated edges.
                    if (editor.Selected.First().Angle != 0)
                    {
                        _Point p = Shape.RotatePoint(new _Point(moveDx, moveDy), new _Point(0, 0), -editor.Selected.First().Angle);
                        moveDx = p.x;
                        moveDy = p.y;
                    }

                    foreach (var shape in editor.Selected)
                    {
                        tmpTools[index].Size(DrawState.Resume, shape, marker.CurrentId, moveDx, moveDy, x, y);
                        index++;
                    }
                }
            }
            else if (mode == EditMode.Rotate)
            {
                // These offsets are not used to rotate; MouseUp checks them to tell a click from a
                // real drag.
                moveDx = x - startX;
                moveDy = y - startY;

                if (marker.CurrentShape != null)
                {
                    tmpTools.First().Rotate(DrawState.Resume, marker.CurrentShape, marker.CurrentId, x, y);
                }
            }
        }


        public void MouseUp(double x, double y)
        {
            x = Math.Round(x);
            y = Math.Round(y);
            if (mode == EditMode.Build)
            {
                currentTool.Build(DrawState.Stop, x, y);
                marker.ShowAnchors();
            }
            else if (mode == EditMode.Draw)
            {
                x = x < 0 ? 0 : Math.Min(editor.ActivePage.Width, x);
                y = y < 0 ? 0 : Math.Min(editor.ActivePage.Height, y);
                currentTool.Draw(DrawState.Stop, x, y);
            }
            else if (mode == EditMode.Move)
            {
                // Tools finish the preview first. The move is then committed through the editor
                // only if the aligned offset is non-zero. A lone TextShape moves by the raw
                // offset, so text can land off the grid.
                int index = 0;
                foreach (var shape in editor.Selected)
                {
                    tmpTools[index].Move(DrawState.Stop, shape, startX, startY, rawx, rawy);
                    index++;
                }

                if (moveDx != 0 || moveDy != 0)
                {
                    if (editor.Selected.Count() == 1 && editor.Selected.First() is TextShape)
                        editor.MoveSelected(rawx, rawy);
                    else
                        editor.MoveSelected(moveDx, moveDy);
                }
                else
                {
                    // A zero offset counts as a click: the tool marks the shape under the cursor
                    // and the anchors come back.
                    currentTool.MarkShapeUnderCursor(x, y);
                    marker.ShowAnchors();
                }

                tmpTools.Clear();
            }
            else if (mode == EditMode.Size)
            {
                int index = 0;
                foreach (var shape in editor.Selected)
                {
                    tmpTools[index].Size(DrawState.Stop, shape, marker.CurrentId, moveDx, moveDy, x, y);
                    index++;
                }
                tmpTools.Clear();
                if (moveDx != 0 || moveDy != 0)
                {
                    // A single shape finishes its resize through its own tool. Several shapes are
                    // resized together by the editor with the same anchor id and offset.
                    if (editor.Selected.Count() == 1)
                    {
                        Shape singleshape = editor.Selected.First();
                        Tool tool = ToolFor(singleshape);
                        tool?.FinishSize(singleshape, marker.CurrentId, moveDx, moveDy, x, y);
                    }
                    else
                        editor.SizeSelected(marker.CurrentId, moveDx, moveDy);
                }
                else
                {
                    currentTool.MarkShapeUnderCursor(x, y);
                    marker.ShowAnchors();
                }
            }
            else if (mode == EditMode.Rotate)
            {
                if (marker.CurrentShape != null)
                {
                    tmpTools.First().Rotate(DrawState.Stop, marker.CurrentShape, marker.CurrentId, x, y);
                }
                if (moveDx == 0 && moveDy == 0)
                {
                    currentTool.MarkShapeUnderCursor(x, y);
                    marker.ShowAnchors();
                }
            }

            // While Ctrl is held the current cursor stays, so a Ctrl gesture keeps its cursor
            // until the key is released.
            if (!IsCtrlKeyPressed)
                markCanvas.Cursor = currentTool.Cursor;
            mode = EditMode.None;
            currentTool.Focus();

        }



        /// <summary>
        /// Matches the exact runtime type of the shape against each tool's ShapeType. A null shape
        /// gets the select tool, and a type with no tool throws.
        /// </summary>
        internal Tool ToolFor(Shape shape)
        {
            if (shape == null) return selectTool;
            Tool rv = tools.Where(t => t.ShapeType == shape.GetType()).FirstOrDefault();
            return rv ?? throw new Exception($"не найден инструмент для {shape.GetType()}");
        }

        /// <summary>
        /// Rounds a value to the nearest multiple of the editor's grid step, after first dropping
        /// the fraction with an int cast. Ties round away from zero. With step 10: 13 gives 10, 17
        /// gives 20, 15 gives 20, -13 gives -10 and -17 gives -20.
        /// </summary>
        public void Arrange(ref double value)
        {
            int step = editor.GridStep;
            int halfStep = step / 2;
            // The C# remainder keeps the sign of the dividend, so the absolute value is taken and
            // the sign of value decides the direction.
            int absvalue = Math.Abs((int)value % step);
            if (absvalue < halfStep)
            {
                if (value < 0)
                    value = (int)value + absvalue;
                else
                    value = (int)value - absvalue;
            }
            else
            {
                if (value < 0)
                    value = (int)value - (step - absvalue);
                else
                    value = (int)value + (step - absvalue);
            }
        }
        private void DrawBackground()
        {
            // The whole grid canvas is rebuilt each time, so repeated calls do not stack lines.
            gridCanvas.Children.Clear();
            Rectangle background = new Rectangle
            {
                Stroke = new SolidColorBrush(Avalonia.Media.Colors.Silver, 1),
                Fill = new SolidColorBrush(editor.ActivePage.Color.ToSys(), 1)
            };
            Canvas.SetLeft(background, 0);
            Canvas.SetTop(background, 0);
            // The background takes the grid canvas size, so Resize must set that size before
            // calling here.
            background.Width = gridCanvas.Width;
            background.Height = gridCanvas.Height;
            gridCanvas.Children.Add(background);

            // A grid step of 0 or 1 draws no grid, which also avoids a line on every pixel.
            if (gridVisible && editor.drawing.GridStep > 1)
            {

                if (GridStyle == GridStyle.Dot)
                {
                    SolidColorBrush GridBrush = new SolidColorBrush(Avalonia.Media.Colors.Blue, 1);
                    int step = editor.drawing.GridStep;
                    double leftStart = step;
                    // Dot grid: one vertical line per step, starting at x = step, whose dash
                    // pattern of one unit on and step - 1 off leaves a dot every step. The 0.5
                    // offset centres the one-pixel stroke on a pixel column.
                    for (double x = leftStart; x < gridCanvas.Width; x += step)
                    {
                        var l = new Line
                        {
                            StrokeDashArray = new AvaloniaList<double> { 1, step - 1 },
                            StrokeThickness = 1,
                            Stroke = GridBrush,
                            StartPoint = new Avalonia.Point(x + 0.5, 0),
                            EndPoint = new Avalonia.Point(x + 0.5, gridCanvas.Height)
                        };
                        gridCanvas.Children.Add(l);
                    }
                }
                else // clines
                {
                    SolidColorBrush GridBrush1 = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFE4E4E4"));
                    SolidColorBrush GridBrush2 = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFCFCFCF"));
                    Canvas canvas = gridCanvas;
                    int step = editor.drawing.GridStep;
                    // Line grid: every fifth line uses the second brush. With step 10 on a page
                    // 100 wide, lines fall at x = 10 to 90, and the one at 50 uses the second
                    // brush.
                    int group = 5;
                    int counter = 0;
                    for (double x = step; x < canvas.Width; x += step)
                    {
                        counter++;
                        Line l = new Line
                        {
                            Stroke = counter % group == 0 ? GridBrush2 : GridBrush1,
                            StartPoint = new Avalonia.Point(x + 0.5, 0),
                            EndPoint = new Avalonia.Point(x + 0.5, canvas.Height)
                        };
                        canvas.Children.Add(l);
                    }
                    counter = 0;
                    // The horizontal lines restart the counter, so the fifth-line pattern on each
                    // axis counts from its own edge.
                    for (double y = step; y < canvas.Height; y += step)
                    {
                        counter++;
                        Line l = new Line
                        {
                            Stroke = counter % group == 0 ? GridBrush2 : GridBrush1,
                            StartPoint = new Avalonia.Point(0, y + 0.5),
                            EndPoint = new Avalonia.Point(canvas.Width, y + 0.5)
                        };
                        canvas.Children.Add(l);
                    }
                }
            }

            Rectangle edge = new Rectangle
            {
                Stroke = new SolidColorBrush(Avalonia.Media.Colors.Silver, 1)
            };
            gridCanvas.Children.Add(edge);
        }

        public JumpDstShape AddJumpDestination(double x, double y, JumpSrcShape src)
        {
            // Passes straight through to the editor, which creates and returns the destination
            // shape for the given source.
            return editor.AddJumpDestination(x, y, src);
        }
    }
}
