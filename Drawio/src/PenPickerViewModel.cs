/*
 * Backs a pen picker popup. It builds the swatch, thickness and style lists, mirrors the active or
 * selected pen's color in ActiveBrush, and sends the user's picks to the DrawingEditor. Setting
 * IsChecked to true runs popupOpen, which clears isInitOnOpen, pushes the current pen's thickness,
 * style and color into the Selected* properties, and only then sets isInitOnOpen again. The
 * Selected* setters forward a change to the editor, and close the popup, only while isInitOnOpen
 * is true, so this preselection is never applied as an edit. Editor selection and active-pen
 * events keep ActiveBrush current between openings.
 */
namespace Drawio
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Avalonia.Collections;
    using Avalonia.Controls.Shapes;
    using Avalonia.Media;
    using Drawio.Media;
    using ZalbeVik.Reactive;
    using Color = Avalonia.Media.Color;
    using Pen = Drawio.Media.Pen;

    public class PenPickerViewModel : ViewModel
    {
        private DrawingEditor drawEditor;

        /// <summary>
        /// True only once popupOpen has finished preselecting. While it is false, the Selected*
        /// setters just store the value and notify, without calling the editor.
        /// </summary>
        private bool isInitOnOpen;

        private SolidColorBrush activeBrush;

        /// <summary>
        /// Standard swatch colors as strings. The constructor checks each pen's "#"-prefixed hex
        /// string against this array by exact string comparison.
        /// </summary>
        private string[] stdColors = Array.Empty<string>();

        public ObservableCollection<Rectangle> Brushes { get; set; } =
            new ObservableCollection<Rectangle>();

        private Rectangle selectedBrush;

        private bool canChangeColor;

        /// <summary>
        /// Color strings kept at the same index as their swatch in CustomBrushes. The list starts
        /// as 16 white entries and grows past 16 when the drawing has more pens with non-standard
        /// colors.
        /// </summary>
        private List<string> customColors = new List<string>();

        public ObservableCollection<Rectangle> CustomBrushes { get; set; } =
            new ObservableCollection<Rectangle>();

        private Rectangle selectedCustomBrush;

        /// <summary>
        /// Replaced in the constructor by a value derived from the number of standard colors.
        /// </summary>
        private double colorsPanelHeight = 90;

        public ObservableCollection<ThickView> Thicks { get; private set; }
            = new ObservableCollection<ThickView>();

        private ThickView selectedThick;

        private bool canChangeThickness;

        /// <summary>
        /// Dash patterns indexed by LineType value. The constructor casts each index to LineType,
        /// and popupOpen indexes Styles by (int)pen.LineType, so this order must follow the enum.
        /// The first entry is null, which leaves its StyleView without a dash array.
        /// </summary>
        private List<AvaloniaList<double>> styles = new List<AvaloniaList<double>>
        {
            null,
            new AvaloniaList<double>(LineTypeCollections.Dash5x5),
            new AvaloniaList<double>(LineTypeCollections.Dash3x3),
            new AvaloniaList<double>(LineTypeCollections.DashDot)
        };

        public ObservableCollection<StyleView> Styles { get; private set; }
            = new ObservableCollection<StyleView>();

        private StyleView selectedStyle;

        private bool canChangeStyle;

        private bool isTransparent;

        private bool isChecked;

        public PenPickerViewModel(DrawingEditor editor, string[] colors)
        {
            this.drawEditor = editor;
            this.stdColors = colors;
            this.activeBrush =
                new SolidColorBrush(
                    this.drawEditor
                            .ActivePen
                            .Color
                            .ToSys(),
                    1);

            int len;
            int i;

            // Seeds 16 white slots so the pen loop below can overwrite them by index.
            for (int k = 0; k < 16; k++)
            {
                this.customColors.Add("#FFFFFFFF");
            }

            foreach (string clrStr in this.customColors)
            {
                this.CustomBrushes.Add(
                    new Rectangle
                    {
                        Fill =
                            new SolidColorBrush(
                                Color.Parse(clrStr), 1),
                        StrokeThickness = 1
                    });
            }

            for (int j = 1; j <= 5; j++)
            {
                this.Thicks.Add(
                    new ThickView
                    {
                        Thick = j,
                        Title = $"{j}"
                    });
            }

            this.selectedThick = this.Thicks[0];

            // Titles are one-based, so index 0 gets the title "1".
            for (int j = 0; j < this.styles.Count; j++)
            {
                this.Styles.Add(
                    new StyleView()
                    {
                        Title = $"{j + 1}",
                        DashArray = styles[j],
                        LineType = (LineType)j
                    });
            }

            this.selectedStyle = this.Styles[0];

            foreach (string clrStr in this.stdColors)
            {
                this.Brushes.Add(
                    new Rectangle
                    {
                        Fill =
                            new SolidColorBrush(
                                Color.Parse(clrStr), 1),
                        StrokeThickness = 1
                    });
            }

            // Eight swatches per row at 18 units each, and integer division drops a partial row.
            // For example, 40 colors give 5 rows and a height of 90, while 20 colors give 2 rows
            // and 36.
            len = this.stdColors.Length / 8;
            this.ColorsPanelHeight = len * 18;

            i = 0;

            // Each pen whose color string is not a standard color takes the next custom slot.
            // Duplicates are not merged, so two pens with the same custom color fill two slots.
            foreach (Pen pen in editor.drawing.Pens)
            {
                string clrStr = "#" + pen.Color.ToHexString();
                if (!this.stdColors.Contains(clrStr))
                {
                    // Past the 16 seeded slots, a new entry is appended first. This makes index i
                    // exist for the two assignments below, which then overwrite it with the same
                    // color.
                    if (i >= 16)
                    {
                        this.customColors.Add(clrStr);
                        this.CustomBrushes.Add(
                            new Rectangle
                            {
                                Fill =
                                    new SolidColorBrush(
                                        pen.Color.ToSys(), 1),
                                StrokeThickness = 1
                            });
                    }

                    this.customColors[i] = clrStr;
                    this.CustomBrushes[i].Fill =
                        new SolidColorBrush(
                            pen.Color.ToSys(), 1);

                    i++;
                }
            }

            // These subscriptions keep ActiveBrush in step with the editor's selection and active
            // pen while the popup is closed.
            editor.OnSelected +=
                new EventHandler<SelectEventArgs>(this._editorOnSelected);

            editor.OnActivePenChanged +=
                new EventHandler(this._editorOnActivePenChange);
        }

        /// <summary>
        /// Shows in ActiveBrush the color of the first selected shape that has a pen, falling back
        /// to the active pen when there is none. It then re-raises CanChangeStyle without
        /// recomputing its value.
        /// </summary>
        private void _editorOnSelected(object sender, EventArgs e)
        {
            Shape shape =
                this.drawEditor
                    .Selected
                    .Where(s => s.Pen != null)
                    .FirstOrDefault();
            if (shape == null)
            {
                this.ActiveBrush =
                    new SolidColorBrush(
                        this.drawEditor
                            .ActivePen
                            .Color
                            .ToSys(),
                        1);
            }
            else
            {
                this.ActiveBrush =
                    new SolidColorBrush(
                        shape
                            .Pen
                            .Color
                            .ToSys(),
                        1);
            }

            this.OnPropertyChanged(nameof(this.CanChangeStyle));
        }

        /// <summary>
        /// Follows the editor's active pen so the shown color matches it.
        /// </summary>
        private void _editorOnActivePenChange(object sender, EventArgs e)
        {
            this.ActiveBrush =
                    new SolidColorBrush(
                        this.drawEditor
                            .ActivePen
                            .Color
                            .ToSys(),
                        1);
        }

        public SolidColorBrush ActiveBrush
        {
            get
            {
                return this.activeBrush;
            }

            set
            {
                this.activeBrush = value;
                this.OnPropertyChanged(nameof(this.ActiveBrush));
            }
        }

        public Rectangle SelectedBrush
        {
            get
            {
                return this.selectedBrush;
            }

            set
            {
                this.selectedBrush = value;
                this.OnPropertyChanged(nameof(this.SelectedBrush));

                // Only picks made after popupOpen reach the editor. The popup closes, and a
                // non-null solid fill becomes the new pen color. Both callbacks passed to
                // ChangePenColor set ActiveBrush to the color they receive.
                if (this.isInitOnOpen)
                {
                    this.IsChecked = false;

                    if (this.selectedBrush?.Fill is SolidColorBrush brush)
                    {
                        this.drawEditor
                            .ChangePenColor(
                                brush.Color.ToDrawio(), color =>
                                {
                                    this.ActiveBrush =
                                        new SolidColorBrush(
                                            color.ToSys(), 1);
                                },
                                color =>
                                {
                                    this.ActiveBrush =
                                        new SolidColorBrush(
                                            color.ToSys(), 1);
                                });
                    }
                }
            }
        }

        public bool CanChangeColor
        {
            get
            {
                return this.canChangeColor;
            }

            set
            {
                this.canChangeColor = value;
                this.OnPropertyChanged(nameof(this.CanChangeColor));
            }
        }

        public Rectangle SelectedCustomBrush
        {
            get
            {
                return this.selectedCustomBrush;
            }

            set
            {
                this.selectedCustomBrush = value;
                this.OnPropertyChanged(nameof(this.SelectedCustomBrush));

                // A custom swatch is picked as a standard one is.
                if (this.isInitOnOpen)
                {
                    this.IsChecked = false;
                    if (this.selectedCustomBrush?.Fill is SolidColorBrush brush)
                        this.drawEditor.ChangePenColor(brush.Color.ToDrawio(),
                            color => this.ActiveBrush = new SolidColorBrush(color.ToSys(), 1),
                            color => this.ActiveBrush = new SolidColorBrush(color.ToSys(), 1));
                }
            }
        }

        public double ColorsPanelHeight
        {
            get
            {
                return this.colorsPanelHeight;
            }

            set
            {
                this.colorsPanelHeight = value;
                this.OnPropertyChanged(nameof(this.ColorsPanelHeight));
            }
        }

        public ThickView SelectedThick
        {
            get
            {
                return this.selectedThick;
            }

            set
            {
                this.selectedThick = value;
                this.OnPropertyChanged(nameof(this.SelectedThick));

                // Closes the popup, then forwards the chosen thickness (1 to 5) to the editor with
                // no callbacks.
                if (this.isInitOnOpen)
                {
                    this.IsChecked = false;

                    this.drawEditor
                        .ChangePenThickness(
                            this.selectedThick.Thick,
                            null,
                            null);
                }
            }
        }

        public bool CanChangeThickness
        {
            get
            {
                return this.canChangeThickness;
            }

            set
            {
                this.canChangeThickness = value;
                this.OnPropertyChanged(nameof(this.CanChangeThickness));
            }
        }

        public StyleView SelectedStyle
        {
            get
            {
                return this.selectedStyle;
            }

            set
            {
                this.selectedStyle = value;
                this.OnPropertyChanged(nameof(this.SelectedStyle));

                if (this.isInitOnOpen)
                {
                    // Closes the popup, then forwards the style's LineType to the editor.
                    this.IsChecked = false;

                    this.drawEditor
                        .ChangePenStyle(
                            this.selectedStyle.LineType, null);
                }
            }
        }

        public bool CanChangeStyle
        {
            get
            {
                return this.canChangeStyle;
            }

            set
            {
                this.canChangeStyle = value;
                this.OnPropertyChanged(nameof(this.CanChangeStyle));
            }
        }

        public bool IsTransparent
        {
            get
            {
                return this.isTransparent;
            }

            set
            {
                // Notifies only on an actual change, so the repeated resets in popupOpen raise no
                // redundant events.
                if (this.isTransparent != value)
                {
                    this.isTransparent = value;

                    this.OnPropertyChanged(nameof(this.IsTransparent));
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                if (this.isChecked != value)
                {
                    // popupOpen runs before isChecked is set. While it preselects, isChecked is
                    // still false, so any IsChecked = false from the Selected* setters does
                    // nothing.
                    if (value)
                    {
                        this.popupOpen();
                    }

                    // isPopupOpen changes only here, always together with isChecked.
                    this.isPopupOpen = value;
                    this.isChecked = value;
                    this.OnPropertyChanged(nameof(this.IsPopupOpen));
                    this.OnPropertyChanged(nameof(this.IsChecked));
                }
            }
        }

        private void popupOpen()
        {
            this.IsTransparent = false;
            // These resets happen before isInitOnOpen is cleared, so if it is still true from the
            // previous opening, the setters take their apply branch. A null swatch has no fill, so
            // no color change is sent, and IsChecked = false does nothing because isChecked is
            // still false.
            this.SelectedBrush = null;
            this.SelectedCustomBrush = null;
            this.isInitOnOpen = false;

            // Edit permissions are re-queried from the editor at every opening.
            this.CanChangeColor =
                this.drawEditor.CanChangePenColor();
            this.CanChangeThickness =
                this.drawEditor.CanChangePenThickness();
            this.CanChangeStyle =
                this.drawEditor.CanChangePenStyle();

            // With nothing selected, the active pen is shown; otherwise the pen of the first
            // selected shape that has one. If no selected shape has a pen, pen is null.
            Pen pen = (this.drawEditor.Selected.Count() == 0) ?
                        this.drawEditor.ActivePen :
                        this.drawEditor
                            .Selected
                            .Where(s => s.Pen != null)
                            .FirstOrDefault()
                            ?.Pen;

            // Returning here leaves isInitOnOpen false. Picks made during this opening are then
            // stored and notified, but not sent to the editor.
            if (pen == null)
            {
                return;
            }

            // The cast truncates, so a thickness of 2.7 selects Thicks[1], titled "2". Values
            // below 1 or above the list's count, such as 0 or 8, fall back to Thicks[0].
            int th = (int)pen.Thickness;
            this.SelectedThick =
                (th >= 1 && th <= this.Thicks.Count) ?
                    this.Thicks[th - 1] :
                    this.Thicks[0];

            this.SelectedStyle = this.Styles[(int)pen.LineType];
            uint hexClr = pen.Color.ColorToUint();
            // A zero top byte marks the color transparent, for example 0x00FFFFFF. In that case no
            // swatch is preselected.
            this.IsTransparent = (hexClr & 0xFF000000) == 0;

            if (!this.IsTransparent)
            {
                // Swatches are compared with the top byte forced to 0xFF, so a pen color of
                // 0x80FF0000 matches a swatch whose value is 0xFFFF0000.
                this.SelectedBrush =
                    this.Brushes
                        .Where(b =>
                        {
                            return
                                (b.Fill is SolidColorBrush brb &&
                                 brb.Color.ColorToUint()
                                        .Equals(hexClr | 0xFF000000));
                        })
                        .FirstOrDefault();

                // Custom swatches are searched only when no standard swatch matches. If neither
                // matches, both selections stay null.
                if (this.SelectedBrush == null)
                {
                    this.SelectedCustomBrush =
                    this.CustomBrushes
                        .Where(b =>
                        {
                            return
                                (b.Fill is SolidColorBrush brb &&
                                 brb.Color.ColorToUint()
                                    .Equals(hexClr | 0xFF000000));
                        })
                        .FirstOrDefault();
                }
            }

            // From here on, the Selected* setters apply picks to the editor.
            this.isInitOnOpen = true;
        }

        private bool isPopupOpen;

        public bool IsPopupOpen
        {
            get
            {
                return this.isPopupOpen;
            }

            set
            {
                // Only closing is honored: false is routed through IsChecked, and true is ignored,
                // so the popup opens only through IsChecked.
                if (!value)
                {
                    this.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Closes the popup, then sends white with zero alpha as the pen color. No callbacks are
        /// passed, so this call does not itself update ActiveBrush.
        /// </summary>
        public void SetTransparent()
        {
            var color = Color.FromArgb(0, 255, 255, 255);
            this.IsChecked = false;
            this.drawEditor
                .ChangePenColor(
                    color.ToDrawio(),
                    null,
                    null);
        }
    }
}
