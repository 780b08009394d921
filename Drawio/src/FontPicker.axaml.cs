/*
 * Connects a toolbar font popup to a DrawingEditor: the control loads its XAML and gets a view
 * model that reads the actual font from the editor and sends each user change back as one editor
 * call for face, size, style flags or colour. Opening the popup copies the font into the view
 * model under a syncing flag, so mirroring does not itself issue changes. The button's colour
 * swatch is rebuilt from the actual font's foreground after every selection, font or active-font
 * event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Drawio.Media;
using ZalbeVik.Reactive;
using Color = Avalonia.Media.Color;
using Font = Drawio.Media.Font;

namespace Drawio
{
    /// <summary>
    /// Toolbar picker for the text font: face, size, bold, italic, underline and colour of the
    /// selected texts (or of the active font when no text is selected).
    /// </summary>
    public class FontPicker : UserControl
    {
        public FontPicker()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Each call sets a new view model as DataContext over the given editor and colour list.
        /// </summary>
        public void BindEditor(DrawingEditor editor, string[] colors)
        {
            DataContext = new FontPickerViewModel(editor, colors);
        }
    }

    public class FontPickerViewModel : ViewModel
    {
        private readonly DrawingEditor editor;
        // True while the popup mirrors the current font, so the setters do not write it back.
        private bool syncing;
        private bool isChecked;
        private bool canChangeFont;
        private string selectedFontName;
        private double selectedSize;
        private bool isBold, isItalic, isUnderline;
        private Rectangle selectedBrush;
        private SolidColorBrush activeBrush;

        public List<string> FontNames { get; }
        public List<double> Sizes { get; } = new List<double> { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 48, 72 };
        public ObservableCollection<Rectangle> Brushes { get; } = new ObservableCollection<Rectangle>();

        public FontPickerViewModel(DrawingEditor editor, string[] colors)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            FontNames = editor.AvalilableFontNames;
            // Each colour string becomes an opaque swatch rectangle; a string Avalonia's
            // Color.Parse rejects throws here and stops construction.
            foreach (var c in colors)
                Brushes.Add(new Rectangle { Fill = new SolidColorBrush(Color.Parse(c), 1), StrokeThickness = 1 });
            activeBrush = new SolidColorBrush(editor.GetActualFont().Foreground.ToSys(), 1);
            // All three handlers build a new brush from GetActualFont after the event, so the
            // button colour follows whatever font the editor then reports as actual.
            editor.OnSelected += (s, e) => ActiveBrush = new SolidColorBrush(editor.GetActualFont().Foreground.ToSys(), 1);
            editor.OnFontChanged += (s, e) => ActiveBrush = new SolidColorBrush(editor.GetActualFont().Foreground.ToSys(), 1);
            editor.OnActiveFontChanged += (s, e) => ActiveBrush = new SolidColorBrush(editor.GetActualFont().Foreground.ToSys(), 1);
        }

        public SolidColorBrush ActiveBrush
        {
            get => activeBrush;
            set { activeBrush = value; OnPropertyChanged(nameof(ActiveBrush)); }
        }

        public bool CanChangeFont
        {
            get => canChangeFont;
            set { canChangeFont = value; OnPropertyChanged(nameof(CanChangeFont)); }
        }

        /// <summary>
        /// Opening the popup mirrors the font of the first selected text (or the active font).
        /// </summary>
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                if (value)
                {
                    // syncing is raised around the mirroring so the setters below only store and
                    // notify, without calling ChangeFontFace, ChangeFontSize, ChangeFontStyle or
                    // ChangeFontColor; it is cleared before IsChecked is notified.
                    syncing = true;
                    Font font = editor.GetActualFont();
                    CanChangeFont = editor.CanChangeFont();
                    SelectedFontName = font.Face;
                    SelectedSize = font.Size;
                    // Each flag tests its own bit; for example Style = Bold | Underline (5) gives
                    // IsBold and IsUnderline true and IsItalic false.
                    IsBold = (font.Style & FontStyles.Bold) != 0;
                    IsItalic = (font.Style & FontStyles.Italic) != 0;
                    IsUnderline = (font.Style & FontStyles.Underline) != 0;
                    // The swatch selection is cleared on each opening; this null, set while
                    // syncing, sends no colour.
                    SelectedBrush = null;
                    syncing = false;
                }
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string SelectedFontName
        {
            get => selectedFontName;
            set
            {
                selectedFontName = value;
                OnPropertyChanged(nameof(SelectedFontName));
                // Null or empty names are stored and notified but never sent to the editor.
                if (!syncing && !string.IsNullOrEmpty(value))
                    editor.ChangeFontFace(value);
            }
        }

        public double SelectedSize
        {
            get => selectedSize;
            set
            {
                selectedSize = value;
                OnPropertyChanged(nameof(SelectedSize));
                if (!syncing && value > 0)
                    editor.ChangeFontSize(value);
            }
        }

        public bool IsBold
        {
            get => isBold;
            set { isBold = value; OnPropertyChanged(nameof(IsBold)); ApplyStyle(); }
        }

        public bool IsItalic
        {
            get => isItalic;
            set { isItalic = value; OnPropertyChanged(nameof(IsItalic)); ApplyStyle(); }
        }

        public bool IsUnderline
        {
            get => isUnderline;
            set { isUnderline = value; OnPropertyChanged(nameof(IsUnderline)); ApplyStyle(); }
        }

        public Rectangle SelectedBrush
        {
            get => selectedBrush;
            set
            {
                selectedBrush = value;
                OnPropertyChanged(nameof(SelectedBrush));
                // A swatch pick closes the popup first, then applies the colour; a rectangle whose
                // Fill is not a solid brush changes nothing.
                if (!syncing && value?.Fill is SolidColorBrush brush)
                {
                    IsChecked = false;
                    editor.ChangeFontColor(brush.Color.ToDrawio());
                }
            }
        }

        /// <summary>
        /// Builds the whole style from the three check boxes and sends it in one call; since each
        /// check box setter calls this, ticking Bold alone also resends the current Italic and
        /// Underline.
        /// </summary>
        private void ApplyStyle()
        {
            if (syncing)
                return;
            // Strikethrough is not offered here, so it is kept as the font has it.
            FontStyles style = editor.GetActualFont().Style & FontStyles.Strikethrough;
            // For example, a font with Italic | Strikethrough (10), with Italic still ticked and
            // Bold now ticked, sends 8 | 1 | 2 = 11.
            if (isBold) style |= FontStyles.Bold;
            if (isItalic) style |= FontStyles.Italic;
            if (isUnderline) style |= FontStyles.Underline;
            editor.ChangeFontStyle(style);
        }
    }
}
