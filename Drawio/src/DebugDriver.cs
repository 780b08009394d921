/*
 * Connects a DrawingDebuger to Avalonia canvases while debugging. The constructor subscribes to
 * the debugger's page, debug-shape and selection events. Debug-shape updates go to a DebugRender
 * on the draw canvas, and selection changes go to a DebugMarker on the mark canvas. The host
 * passes in mouse positions, which are hit-tested through the render: a press sets the debugger's
 * selected shape, and hovering a ConnShape asks the hint driver for text to show in a popup. Close
 * restores rendered shapes on every page and removes all anchors.
 */
using Drawio.Shapes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;

namespace Drawio
{
    public sealed class DebugDriver
    {
        private readonly DrawingDebuger _debuger;
        private readonly Canvas _gridCanvas;
        private readonly Canvas _drawCanvas;
        private readonly Canvas _markCanvas;
        private readonly DebugRender _render;
        private readonly DebugMarker marker;
        private Dispatcher dispatcher;
        private HintDriver hintDriver;
        private Popup tooltip;
        /// <summary>
        /// The debugger and the three canvases are required. Tooltip, hintDriver and dispatcher are
        /// stored as given, and only hintDriver is later called through null-conditional access.
        /// </summary>
        public DebugDriver(DrawingDebuger debuger, Canvas gridCanvas, Canvas drawCanvas, Canvas markCanvas, Popup tooltip,  HintDriver hintDriver, Dispatcher dispatcher)
        {
            _debuger = debuger ?? throw new ArgumentNullException(nameof(debuger));
            _gridCanvas = gridCanvas ?? throw new ArgumentNullException(nameof(gridCanvas));
            _drawCanvas = drawCanvas ?? throw new ArgumentNullException(nameof(drawCanvas));
            _markCanvas = markCanvas ?? throw new ArgumentNullException(nameof(markCanvas));
            this.tooltip = tooltip;
            this.hintDriver = hintDriver;
            this.dispatcher = dispatcher;

            marker = new DebugMarker(markCanvas);

            // These subscriptions tie page switches, debug-shape updates and selection changes to
            // the render and marker fields.
            debuger.OnActivePageChanging += OnActivePageChanging;
            debuger.OnActivePageChanged += OnActivePageChanged;
            debuger.OnDebugShapeChanged += OnDebugShapeChanged;
            debuger.OnSelectedShapeChanged += OnSelectedShapeChanged;
            _render = new DebugRender(_drawCanvas);
        }

        public DebugRender Render { get { return _render; } }

        /// <summary>
        /// Closes the hint driver, then restores every shape carrying debug info on each page of
        /// the drawing, then drops all anchors.
        /// </summary>
        public void Close()
        {
            hintDriver?.Close();

            foreach (Page page in _debuger.Drawing.Pages)
            {
                ClearRender(page);
            }

            marker.UnselectAll();
        }

        /// <summary>
        /// Cancels the hint subscription and hides the popup, the same teardown MouseMove performs
        /// when the pointer leaves a connector.
        /// </summary>
        public void CloseHint()
        {
            hintDriver?.Unsubscribe();
            if (tooltip.IsOpen)
            {
                tooltip.IsOpen = false;
            }
        }

        /// <summary>
        /// Always returns false, so no key is consumed here.
        /// </summary>
        public bool KeyDown(object sender, KeyEventArgs e)
        {
            return false;
        }

        public void MouseDown(double x, double y)
        {
            var shape = _render.GetShapeFromPoint(x, y);
            // An empty spot clears both the drawn anchors and the debugger's selection.
            if (shape == null)
            {
                // Clear selections.
                marker.UnselectAll();
                _debuger.SelectedShape = null;
                return;
            }

            // A hit on a nested shape is promoted to its Root before selection. A root that is not
            // selectable leaves the current selection unchanged.
            shape = shape.Root;
            if (shape.Selectable)
            {
                _debuger.SelectedShape = shape;
            }
        }

        public void MouseMove(double x, double y)
        {
            var shape = _render.GetShapeFromPoint(x, y);
            // Only connector shapes produce hints.
            if (shape is ConnShape)
            {
                tooltip.HorizontalOffset = x;
                // The popup is placed at the pointer, 16 units below it.
                tooltip.VerticalOffset = y + 16;
                hintDriver?.Subscribe(shape, (info) =>
                {
                    // The hint callback posts its popup update onto the given dispatcher rather
                    // than touching the popup directly.
                    dispatcher.InvokeAsync(new Action(() =>
                    {
                        // Null or empty hint text hides the popup instead of showing an empty one.
                        if (string.IsNullOrEmpty(info))
                        {
                            if (tooltip.IsOpen)
                            {
                                tooltip.IsOpen = false;
                            }
                            return;
                        }

                        // The popup content must be a Border whose child is a TextBlock. Any other
                        // layout leaves the popup as it is.
                        if (!(tooltip.Child is Avalonia.Controls.Border border))
                        {
                            return;
                        }

                        if (!(border.Child is Avalonia.Controls.TextBlock textBlock))
                        {
                            return;
                        }

                        textBlock.Text = info;
                        if (!tooltip.IsOpen)
                        {
                            tooltip.IsOpen = true;
                        }
                    }), DispatcherPriority.Normal);
                });
                return;
            }

            // Moving over anything other than a connector cancels the hint and hides the popup.
            hintDriver?.Unsubscribe();
            if (tooltip.IsOpen)
            {
                tooltip.IsOpen = false;
            }
        }

        public void MouseUp(double x, double y)
        {
        }

        private void ClearRender(Page page)
        {
            foreach (Shape shape in page.Shapes)
            {
                // Only shapes that carry DebugInfo are handed to the render for restoring.
                if (shape.DebugInfo == null) { continue; }
                _render.Restore(shape);
            }
        }

        #region | Events |

        private void OnActivePageChanged(object sender, Page e)
        {
        }

        private void OnActivePageChanging(object sender, Page e)
        {
            // Restores the shapes of the page passed with the event and drops all anchors before
            // the active page changes.
            ClearRender(e);
            marker.UnselectAll();
        }

        private void OnDebugShapeChanged(object sender, Shape e)
        {
            // Each debug-shape change redraws just that one shape.
            _render.Update(e);
        }

        private void OnSelectedShapeChanged(object sender, Shape e)
        {
            // Select clears the previous anchors before marking e.
            marker.Select(e);
        }

        #endregion
    }
}
