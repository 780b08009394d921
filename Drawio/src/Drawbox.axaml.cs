/*
 * A user control that hosts the drawing surface. It loads its XAML, finds the named canvases,
 * scroll viewer, tooltip popup and edit box, and sends pointer, key, wheel and drag-drop input to
 * a drawing Driver, or to a DebugDriver while debug mode is on. The Editor setter creates the
 * Driver and may run only once; until then the grid properties return defaults and the input
 * handlers do nothing through null-conditional calls. A left press marks an operation as captured.
 * A release, an opened context menu, or Activated after a missed release ends it through
 * StopOperation. Ctrl+wheel zooms the canvases.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Media;
using Drawio;
using Drawio.Shapes;

namespace Drawio
{
    public partial class Drawbox :UserControl
    {
        /// <summary>
        /// Stays null until the Editor setter runs, and that setter refuses to replace it.
        /// </summary>
        internal Driver _drawDriver;
        /// <summary>
        /// Set on a left press and cleared in StopOperation; Activated combines it with mouseIsDown
        /// to find an operation whose release was never delivered.
        /// </summary>
        private bool captured = false;
        public DebugDriver _debugDriver;
        /// <summary>
        /// Chooses which driver receives mouse input. SetDebuger sets it to whether a debugger was
        /// passed, even when an existing DebugDriver is kept.
        /// </summary>
        private bool _isDebuging;

        private readonly Canvas renderCanvas;    // канва для рисования, задающая размер всего контрола
        private readonly Canvas markerCanvas;    // канва для ловли мыши
        private readonly Canvas gridCanvas;      // канва для размеченного поля
        private readonly ScrollViewer scrollViewer;
        private readonly Popup canvasToolTip;       // канваToolTip
        private readonly Border toolTipBorder;      // окантовка ToolTIp
        private readonly TextBlock toolTipText;
        private readonly TextBox editBox;

        /// <summary>
        /// Cleared only by a left-button release or by capture loss, not by StopOperation.
        /// </summary>
        private bool mouseIsDown;
        private Avalonia.Point currentMarkerPos = new Avalonia.Point();       // оперативное значение координат мыши
        /// <summary>
        /// Copied from currentMarkerPos by Deactivated and used as the MouseUp point when Activated
        /// finishes a pending operation.
        /// </summary>
        private Avalonia.Point lastPos = new Avalonia.Point();                // последнее значение координат мыши

        /// <summary>
        /// Changed only by Ctrl+wheel, in steps of 0.25; 1.0 means 100%.
        /// </summary>
        public double Scale { get; private set; } = 1.0;                             // масштаб изображения. 

        public event EventHandler<RoutedEventArgs> OnDoubleClick;
 
        public event StencilFromDragData OnStencilFromDragData;

        /// <summary>
        /// Carries Scale as a whole percent, for example 1.25 becomes 125.
        /// </summary>
        public event EventHandler<int> OnScaleChanged; // для смены масштаба. 


        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public Drawbox()
        {
            InitializeComponent();

            // Each lookup throws with the element's name if the XAML lacks it, so a renamed
            // element fails at construction and not at first use.
            renderCanvas = this.FindControl<Canvas>("RenderCanvas") ?? throw new ArgumentNullException("RenderCanvas");
            gridCanvas = this.FindControl<Canvas>("GridCanvas") ?? throw new ArgumentNullException("GridCanvas");
            markerCanvas = this.FindControl<Canvas>("MarkerCanvas") ?? throw new ArgumentNullException("MarkerCanvas");
            scrollViewer = this.FindControl<ScrollViewer>("ScrollViewer") ?? throw new ArgumentNullException("ScrollViewer");

            canvasToolTip = this.FindControl<Popup>("CanvasToolTip") ?? throw new ArgumentNullException("CanvasToolTip");
            toolTipBorder = this.FindControl<Border>("ToolTipBorder") ?? throw new ArgumentNullException("ToolTipBorder");
            toolTipText = this.FindControl<TextBlock>("ToolTipText") ?? throw new ArgumentNullException("ToolTipText");
            editBox = this.FindControl<TextBox>("editBox") ?? throw new ArgumentNullException("editBox");

            // слушаем Drag'n'drop
            AddHandler(DragDrop.DropEvent, Drawbox_DragDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }


        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// установить редактор для работы
        /// </summary>
        public DrawingEditor Editor
        {
            // Order matters: the Render is built on renderCanvas, the drawing measures text
            // through it, and only then is the Driver created and the editor's size and position
            // callbacks pointed at Driver methods. A second assignment throws.
            set
            {
                if (_drawDriver != null)
                {
                    throw new Exception("попытка повторно установить редактор");
                }

                var r = new Drawio.Render(renderCanvas);
                value.drawing.TextMeter = new Drawio.TextMeter(r.GetTextSize);
                _drawDriver = new Driver(value, r, gridCanvas, renderCanvas, markerCanvas, editBox);
                value.TextMeter = _drawDriver.GetTextSize;
                value.ActialBoundPosition = _drawDriver.GetActialBoundPosition;
                value.ActialCenterPosition = _drawDriver.GetActialCenterPosition;
            }
        }

        // свойства, доступные из вне
        public bool GridVisible
        {
            get
            {
                // Before Editor is set the getters report defaults (false, Line, false) and the
                // setters drop the value, so settings made earlier are lost.
                if (_drawDriver == null)
                {
                    return false;
                }

                return _drawDriver.GridVisible;
            }
            set
            {
                if (_drawDriver != null)
                {
                    _drawDriver.GridVisible = value;
                }
            }
        }

        public GridStyle GridStyle
        {
            get
            {
                if (_drawDriver == null)
                {
                    return GridStyle.Line;
                }

                return _drawDriver.GridStyle;
            }
                
            set
            {
                if (_drawDriver != null)
                {
                    _drawDriver.GridStyle = value;
                }
            }
        }

        public bool SnapToGrid
        {
            get
            {
                if (_drawDriver == null)
                {
                    return false;
                }

                return _drawDriver.SnapToGrid;
            }
            set
            {
                if (_drawDriver != null)
                {
                    _drawDriver.SnapToGrid = value;
                }
            }
        }

        public Driver Driver => _drawDriver;

        /// <summary>
        /// Null whenever debug mode is off.
        /// </summary>
        public DebugRender DebugRender => _debugDriver?.Render;

        public Render Render => _drawDriver?.render;

        public Canvas ImageCanvas => renderCanvas;

        /// <summary>
        /// установить режим отладки
        /// </summary>
        /// <param name="deb">сам отладчик</param>
        /// <param name="hintDriver">драйвер hint-overlay</param>
        /// <param name="options">настройки для hint-overlay</param>
        public void SetDebuger(DrawingDebuger deb, HintDriver hintDriver, HintOptions options)
        {
            // A null debugger turns debug mode off by closing and releasing the DebugDriver.
            if (deb == null)
            {
                if (_debugDriver != null) //, то режим отладки выключаем
                {
                    _debugDriver.Close();
                    _debugDriver = null;
                }
            }
            else
            {
                // Only the first non-null call builds the DebugDriver and styles the tooltip from
                // options; later non-null calls keep the existing driver and ignore the new
                // debugger, hintDriver and options.
                if (_debugDriver == null) //,то пора включать режим отладки
                {
                    // настрока тулдипа
                    toolTipBorder.BorderBrush = options.BorderBrush;
                    toolTipBorder.BorderThickness = new Thickness(options.BorderThickness);
                    toolTipBorder.Background = options.BorderBackground;
                    toolTipBorder.Padding = new Thickness(options.Padding);

                    toolTipText.Foreground = options.TextForeground;
                    toolTipText.FontSize = options.TextSize;
                    toolTipText.FontWeight = options.TextWeight;


                    // The DebugDriver shares the same three canvases and gets the tooltip popup
                    // and the UI dispatcher.
                    _debugDriver = new DebugDriver(
                        deb,
                        gridCanvas, renderCanvas, markerCanvas, canvasToolTip,
                        hintDriver, Avalonia.Threading.Dispatcher.UIThread
                        );
                    // Skipped when no Editor has been set yet.
                    _drawDriver?.PrepareDebug();
                }
            }

            _isDebuging = (deb != null);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses reach the drawing driver whether or not debug mode is on.
            _drawDriver?.KeybrdDown(e);
        }

        private void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            _drawDriver?.KeybrdUp(e);
        }

        private void MarkerCanvas_DoubleTapped(object sender, RoutedEventArgs e)
        {
            OnDoubleClick?.Invoke(sender, e);
        }

        private void MarkerCanvas_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only the left button starts an operation; other buttons leave captured unchanged.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                mouseIsDown = true;
                captured = true;

                var p = e.GetPosition(markerCanvas);

                if (_isDebuging)
                {
                    _debugDriver?.MouseDown(p.X, p.Y);
                }
                else
                {
                    _drawDriver?.MouseDown(p.X, p.Y);
                }
            }
        }

        private void MarkerCanvas_PointerMoved(object sender, PointerEventArgs e)
        {
            // Stored on every move so ContextMenu_Opened and Deactivated have a recent position.
            currentMarkerPos = e.GetPosition(markerCanvas);

            if (_isDebuging)
            {
                _debugDriver?.MouseMove(currentMarkerPos.X, currentMarkerPos.Y);
            }
            else
            {
                _drawDriver?.MouseMove(currentMarkerPos.X, currentMarkerPos.Y);
            }

        }

        private void MarkerCanvas_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                mouseIsDown = false;
            }

            // StopOperation runs for a release of any button, so a right-button release also sends
            // MouseUp to the active driver.
            var p = e.GetPosition(markerCanvas);
            StopOperation(p);
        }

        private void MarkerCanvas_PointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            // A canvas that has lost the pointer (a dialog opened during a drag) sees no release,
            // so the button counts as up and Activated finishes the operation.
            mouseIsDown = false;
        }

        private void MarkerCanvas_PointerLeave(object sender, PointerEventArgs e)
        {
            // Leaving the canvas only hides the debug hint; a running drawing operation is not
            // ended.
            if (_isDebuging)
            {
                _debugDriver?.CloseHint();
            }
        }
        

        public void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The context menu takes over the pointer, so the operation is ended here at the last
            // position seen by PointerMoved.
            StopOperation(currentMarkerPos);
        }

        private void StopOperation(Avalonia.Point p)
        {
            // StopOperation always sends MouseUp, even when nothing was captured.
            if (captured)
            {
                captured = false;
            }

            if (_isDebuging)
            {
                _debugDriver?.MouseUp(p.X, p.Y);
            }
            else
            {
                _drawDriver?.MouseUp(p.X, p.Y);
            }
        }


        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_isDebuging)
            {
                // In debug mode the DebugDriver decides whether the key is consumed; otherwise the
                // key is left unhandled for other handlers.
                e.Handled = _debugDriver == null ? false : _debugDriver.KeyDown(sender, e);                
            }
            else
            {
                e.Handled = false;
            }
        }

        private void Grid_PreviewPointerWheel(object sender, PointerWheelEventArgs e)
        {
            // Zoom is off in debug mode and needs Control alone; Ctrl+Shift does not zoom.
            if (_isDebuging)
            {
                return;
            }

            if (e.KeyModifiers != KeyModifiers.Control)
            {
                return;
            }

            e.Handled = true;

            // Example: Scale 4.75 scrolled up becomes 5, and a further step up returns early.
            // Scale 0.5 scrolled down becomes 0.25, and the next step down returns early.
            if (e.Delta.Y > 0)
            {
                if (Scale >= 5)
                {
                    return;
                }

                Scale += 0.25;
            }

            if (e.Delta.Y < 0)
            {
                if (Scale <= 0.25)
                {
                    return;
                }

                Scale -= 0.25;
            }

            // The three canvases are scaled together, from the page's top-left corner, so the grid,
            // the drawing and the mouse coordinates stay aligned; as a layout transform the scale
            // also sizes the scrolled area.
            this.FindControl<LayoutTransformControl>("zoom").LayoutTransform = new ScaleTransform(Scale, Scale);

            // A wheel event with a vertical delta of zero reaches this point with Scale unchanged,
            // so the transform is rebuilt and the event raised with the same value.
            OnScaleChanged?.Invoke(this, (int)(Scale * 100));
        }

        private void ScrollViewer_PreviewPointerWheel(object sender, PointerWheelEventArgs e)
        {
            var _sender = (ScrollViewer) sender;            
            // Each unit of wheel delta moves the view by 10; a positive Delta.Y lowers the offset
            // and scrolls toward the top. Marking the event handled keeps the default scrolling
            // from adding its own movement.
            _sender.Offset = new Vector(_sender.Offset.X - e.Delta.X * 10, _sender.Offset.Y - e.Delta.Y * 10);
            e.Handled = true;
        }


        // При Drag'n'drop создавать фигуру из шаблона, который лежит в выделенном объекте
        private void Drawbox_DragDrop(object sender, DragEventArgs e)
        {
            if (_isDebuging)
            {
                return;
            }

            if (e.Data == null)
            {
                return;
            }

            // проверяем, нет ли в перетаскиваемом объекте шаблона
            Drawio.Stencils.Stencil st = null;

            // A subscriber, when present, fully replaces the lookup of the "Stencil" data format.
            if (OnStencilFromDragData == null)
            {
                st = e.Data.Get("Stencil") as Drawio.Stencils.Stencil;
            }
            else
            {
                st = OnStencilFromDragData(e.Data);
            }

            if (st != null)
            {
                var p = e.GetPosition(markerCanvas);
                // The stencil is placed at the drop point in markerCanvas coordinates, and the
                // drop handling ends here.
                _drawDriver?.AddStencil(st, new _Point(p.X, p.Y));
                return;
            }

            // проверяем, нет ли в перетаскиваемом объекте перехода
            var jData = e.Data.Get("JumpSrcShape") as JumpSrcShape;
            var pj = e.GetPosition(markerCanvas);
            _drawDriver?.editor.AddJumpDestination(pj.X, pj.Y, jData);
        }

        /// <summary>
        /// Finishes an operation whose release happened while the window was inactive: still
        /// captured but the button is no longer down, so MouseUp is sent at the position saved by
        /// Deactivated.
        /// </summary>
        public void Activated()
        {
            if (captured)
            {
                if (!mouseIsDown)
                {
                    StopOperation(lastPos);
                }                
            }                        
        }

        /// <summary>
        /// Saves the pointer position so Activated can end a pending operation where the pointer
        /// last was.
        /// </summary>
        public void Deactivated() => lastPos = currentMarkerPos;
        
        public void ScrollViewerMargin()
        {
            // The margin ends as it was; the temporary value of 20 on every side produces two
            // margin changes in a row.
            Thickness margin = scrollViewer.Margin;

            scrollViewer.Margin = new Thickness(20);
            scrollViewer.Margin = margin;

        }
        
    }
}
