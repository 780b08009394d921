/*
 * Code-behind for the document editing view. The constructor loads the XAML and resolves its named
 * controls. The Module setter then wires the drawbox, the pen, font and fill pickers and a new
 * DocViewModel to the module's editor. That setter must run before ViewModel, SetDebuger or the
 * Enter handler on the page combo box are used, since they depend on the view model it creates.
 * Activation and deactivation are passed on to the drawbox, and the remaining handlers close or
 * focus the step-time popup and forward context menu events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using IxmeDex.Core;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Debug;
using ZalbeVik.Module.ViewModels;
using System;

namespace ZalbeVik.Module.Views
{
    public class DocView : UserControl
    {
        private Module module;

        private Models.Editor editor;

        /// <summary>
        /// Stays null until Module is set, and also serves as the marker that Module has already
        /// been assigned.
        /// </summary>
        private DocViewModel viewModel;
        public DocViewModel ViewModel
        {
            get { return viewModel; }
        }
        public Module Module
        {
            set
            {
                // Module can be assigned only once; a second pass would subscribe another
                // drag-data handler and bind the pickers again, so it throws instead.
                if (viewModel != null)
                {
                    throw new Exception(Strings.DocEditorErrorRepeatSet);
                }

                module = value;

                // The cast requires the module's editor to be a Drawio.DrawingEditor; any other
                // type throws InvalidCastException here.
                drawbox.Editor = (Drawio.DrawingEditor)value.Editor;

                drawbox.GridVisible = true;
                drawbox.GridStyle = Drawio.GridStyle.Dot;
                drawbox.SnapToGrid = true;
                // Assigned through the Tool type rather than through this drawbox, so the value is
                // shared state, not a per-view setting.
                Drawio.Tool.Multiple = 5;

                editor = value.Editor;

                
                penPicker.BindEditor(editor, colors);
                fontPicker.BindEditor(editor, colors);
                fillPicker.BindEditor(editor, colors);

                // Dropped data yields the stencil stored under the "Stencil" key, the same key
                // LibView uses when it starts a drag; data without that key gives null.
                drawbox.OnStencilFromDragData += (data) =>
                {
                    return data.Get("Stencil") as Drawio.Stencils.Stencil;
                };

                // The view model is created after the drawbox and pickers are bound to the same
                // editor, and it also receives the drawbox driver.
                viewModel = new DocViewModel(module, value.Editor, value.CommDevice, drawbox.Driver);

                DataContext = viewModel;
            }
        }

        private readonly Drawio.Drawbox drawbox;
        public Drawio.Drawbox Drawbox
        {
            get { return drawbox; }
        }
        private readonly Drawio.PenPicker penPicker;
        private readonly Drawio.FontPicker fontPicker;
        private readonly Drawio.FillPicker fillPicker;

        private readonly Popup popupTime;
        private readonly TextBox txStepTime;

        /// <summary>
        /// Forty opaque colors in #AARRGGBB form, passed as the palette to all three pickers.
        /// </summary>
        readonly string[] colors = new string[]
        {
                    "#FF000000",
                "#FF800000",
                "#FFFF0000",
                "#FFFF00FF",
                "#FFFF99CC",
                "#FF993300",
                "#FFFF6600",
                "#FFFF9900",
                "#FFFFCC00",
                "#FFFFCC99",
                "#FF333300",
                "#FF808000",
                "#FF99CC00",
                "#FFFFFF00",
                "#FFFFFF99",
                "#FF003300",
                "#FF008000",
                "#FF32CD32",
                "#FF00FF00",
                "#FFCCFFCC",
                "#FF003366",
                "#FF008080",
                "#FF33CCCC",
                "#FFB0E0E6",
                "#FFCCFFFF",
                "#FF000080",
                "#FF0000FF",
                "#FF00CCFF",
                "#FF00FFFF",
                "#FF99CCFF",
                "#FF333399",
                "#FF666699",
                "#FF800080",
                "#FF993366",
                "#FFCC99FF",
                "#FF333333",
                "#FF808080",
                "#FF969696",
                "#FFC0C0C0",
                "#FFFFFFFF"
        };

        public DocView()
        {
            // The XAML has to be loaded first so that FindControl can resolve the named controls;
            // a missing control then throws during construction.
            InitializeComponent();

            drawbox = this.FindControl<Drawio.Drawbox>("drawbox");
            if (drawbox == null)
            {
                throw new ArgumentNullException(nameof(drawbox));
            }

            penPicker = this.FindControl<Drawio.PenPicker>("penPicker");
            if (penPicker == null)
            {
                throw new ArgumentNullException(nameof(penPicker));
            }

            fontPicker = this.FindControl<Drawio.FontPicker>("fontPicker");
            if (fontPicker == null)
            {
                throw new ArgumentNullException(nameof(fontPicker));
            }

            fillPicker = this.FindControl<Drawio.FillPicker>("fillPicker");
            if (fillPicker == null)
            {
                throw new ArgumentNullException(nameof(fillPicker));
            }

            popupTime = this.FindControl<Popup>("popupTime");
            if (popupTime == null)
            {
                throw new ArgumentNullException(nameof(popupTime));
            }

            txStepTime = this.FindControl<TextBox>("txStepTime");
            if (txStepTime == null)
            {
                throw new ArgumentNullException(nameof(txStepTime));
            }

            // Registered with tunnel routing so this view sees the Enter key before the combo box
            // handles it itself.
            this.FindControl<ComboBox>("cbPages").AddHandler(KeyDownEvent, ComboBox_PreviewKeyDown, RoutingStrategies.Tunnel);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Requires Module to have been set, because viewModel is null until then.
        /// </summary>
        public void SetDebuger(Debuger deb, Drawio.HintDriver hintDriver, Drawio.HintOptions options)
        {
            viewModel.Debuger = deb;
            drawbox.SetDebuger(deb, hintDriver, options);
        }

        private void tbMain_Loaded(object sender, RoutedEventArgs e)
        {
            Drawio.Helper.HideArrowsToolbar(sender, e);
        }


        private void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the typed page name through the view model, and marking the key
            // handled stops the combo box from processing it further.
            if (e.Key == Key.Enter)
            {
                ViewModel.RenamePage();

                e.Handled = true;
            }
        }

        private void btnDbgTime_Click(object sender, RoutedEventArgs e)
        {
            // The button's only effect here is to close the step-time popup.
            popupTime.IsOpen = false;
        }

        private void PopupTime_Opened(object sender, EventArgs e)
        {
            // Moves focus into the step-time box as the popup opens, so a value can be typed at
            // once.
            txStepTime.Focus();
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The drawbox handles the context menu opening for this view.
            drawbox.ContextMenu_Opened(sender, e);
        }

        public void Activated()
        {
            // Activation and deactivation are forwarded unchanged to the drawbox.
            drawbox.Activated();
        }

        public void Deactivated()
        {
            drawbox.Deactivated();
        }
    }
}
