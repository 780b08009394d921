/*
 * Keeps the default font, pen and fill that new shapes get, and changes the font, pen or fill of
 * the selected shapes. Each change method either replaces the active style when there is nothing
 * to restyle, or pushes one undoable PageEdit command over the matching shapes found by Styled,
 * which also reaches group members and attached shapes. The command stores the old style object of
 * each shape, gives each shape its own new or cloned object, and raises the matching changed event
 * with the command's done flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drawio.Media;
using Drawio.Shapes;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
    public partial class DrawingEditor
    {
        #region active styles
        /// <summary>
        /// The font a new text gets.
        /// </summary>
        public Font ActiveFont
        {
            // The default font is only built on the first read, so an overridden GetDefaultFont
            // does not run in the constructor; assigning null makes the next read build it again.
            get => activeFont ??= GetDefaultFont();
            set
            {
                activeFont = value;
                OnActiveFontChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The pen a new shape gets.
        /// </summary>
        public Pen ActivePen
        {
            // The default is a black pen of thickness 1, created on first read.
            get => activePen ??= new Pen(Colors.Black, 1);
            set
            {
                activePen = value;
                OnActivePenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The fill a new shape gets.
        /// </summary>
        public Fill ActiveFill
        {
            get => activeFill ??= new Fill(Colors.White);
            set
            {
                activeFill = value;
                OnActiveFillChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Names of the fonts a text can take.
        /// </summary>
        public List<string> AvalilableFontNames => availableFontNames ??= GetAvailableFontNames();

        /// <summary>
        /// Overrides supply the font list; AvalilableFontNames caches the first result, so later
        /// calls to this method are not made.
        /// </summary>
        protected virtual List<string> GetAvailableFontNames() => new List<string> { "Arial" };

        /// <summary>
        /// An empty font list falls back to Arial.
        /// </summary>
        public virtual string GetDefaultFontName() => AvalilableFontNames.FirstOrDefault() ?? "Arial";

        public virtual Font GetDefaultFont() => new Font(GetDefaultFontName(), 12, Colors.Black, Colors.Transparent, FontStyles.None, FontWeight.Normal);

        /// <summary>
        /// Same face as the default font, but size 9 instead of 12.
        /// </summary>
        public virtual Font GetDefaultJackFont() => new Font(GetDefaultFontName(), 9, Colors.Black, Colors.Transparent, FontStyles.None, FontWeight.Normal);
        #endregion

        #region fill
        /// <summary>
        /// The fill of the first selected shape that has one, else the active fill.
        /// </summary>
        public Fill GetActualFill() => Styled(s => s.Fill != null && !(s is GroupShape)).FirstOrDefault()?.Fill ?? ActiveFill;

        /// <summary>
        /// With nothing selected the fill can always change, since the active fill takes it;
        /// otherwise some shape must have a fill, not be a group, and not be a LineShape whose
        /// closed flag is false.
        /// </summary>
        public bool CanChangeFillColor() => selected.Count == 0 || Styled(s => s.Fill != null && !(s is GroupShape) && !(s is LineShape l && !l.closed)).Any();

        /// <summary>
        /// Fills the selected shapes with the colour, or makes it the active fill when nothing is
        /// selected.
        /// </summary>
        public void ChangeFillColor(Color color)
        {
            // No selection: only the active fill changes and no command is pushed, so there is
            // nothing to undo.
            if (selected.Count == 0)
            {
                ActiveFill = new Fill(color);
                return;
            }
            var shapes = Styled(s => s.Fill != null && !(s is GroupShape) && !(s is LineShape l && !l.closed)).ToList();
            // A selection with no fillable shape pushes no command.
            if (shapes.Count == 0)
                return;
            // Old fills are taken before the command runs, so handlers of the undo event get each
            // shape's fill from before the change; Deep removes duplicate shapes, so the keys
            // cannot clash.
            var old = shapes.ToDictionary(s => s, s => s.Fill);
            PushCommand(PageEdit(Strings.CmdChangeFill, () => shapes,
                () => shapes.ForEach(s => s.Fill = new Fill(color)),
                done => RaiseFillChanged(new FillEventArgs { OldFills = old, Executed = done })));
        }
        #endregion

        #region pen
        /// <summary>
        /// Which shapes take a pen colour, thickness or style is decided by Policy.Pen; these three
        /// checks differ only in the policy they ask.
        /// </summary>
        public virtual bool CanChangePenColor() => selected.Count == 0 || Styled(s => s.Pen != null && Policy.Pen.ColoredShapes(s)).Any();

        public virtual bool CanChangePenThickness() => selected.Count == 0 || Styled(s => s.Pen != null && Policy.Pen.ThicknessedShapes(s)).Any();

        public virtual bool CanChangePenStyle() => selected.Count == 0 || Styled(s => s.Pen != null && Policy.Pen.StyledShapes(s)).Any();

        /// <summary>
        /// Colours the pen of the selected shapes (or the active pen). done gets the new colour
        /// on do and redo, undone the colour before on undo.
        /// </summary>
        public void ChangePenColor(Color color, Action<Color> done, Action<Color> undone)
            => ChangePen(Strings.CmdChangePenColour, s => Policy.Pen.ColoredShapes(s), p => p.Color = color,
                d => { if (d) done?.Invoke(color); }, old => undone?.Invoke(old.Color));

        /// <summary>
        /// The thickness given to undone is cast to int, so an old thickness of 1.5 is reported as
        /// 1.
        /// </summary>
        public void ChangePenThickness(int thickness, Action<int> done, Action<int> undone)
            => ChangePen(Strings.CmdChangePenThickness, s => Policy.Pen.ThicknessedShapes(s), p => p.Thickness = thickness,
                d => { if (d) done?.Invoke(thickness); }, old => undone?.Invoke((int)old.Thickness));

        /// <summary>
        /// No undone callback is given, so undoing a style change only raises the pen event.
        /// </summary>
        public void ChangePenStyle(LineType lineType, Action<LineType> done)
            => ChangePen(Strings.CmdChangePenStyle, s => Policy.Pen.StyledShapes(s), p => p.LineType = lineType,
                d => { if (d) done?.Invoke(lineType); }, null);

        private void ChangePen(string title, Func<Shape, bool> allowed, Action<Pen> change, Action<bool> done, Action<Pen> undone)
        {
            if (selected.Count == 0)
            {
                // The pen is cloned, changed and assigned back, so the ActivePen setter raises
                // OnActivePenChanged; editing the active pen in place would raise nothing.
                var pen = ActivePen.Clone();
                change(pen);
                ActivePen = pen;
                done?.Invoke(true);
                return;
            }
            var shapes = Styled(s => s.Pen != null && allowed(s)).ToList();
            if (shapes.Count == 0)
                return;
            var old = shapes.ToDictionary(s => s, s => s.Pen);
            PushCommand(PageEdit(title, () => shapes,
                () => shapes.ForEach(s =>
                {
                    // Cloning keeps each shape's other pen properties: recolouring a 1 and a 3
                    // thick line keeps both thicknesses.
                    var pen = s.Pen.Clone();
                    change(pen);
                    s.Pen = pen;
                }),
                d =>
                {
                    RaisePenChanged(new PenEventArgs { OldPens = old, Executed = d });
                    done?.Invoke(d);
                    // Only the first shape's old pen is reported: recolouring a red and a blue
                    // shape green, then undoing, reports red.
                    if (!d)
                        undone?.Invoke(old[shapes[0]]);
                }));
        }
        #endregion

        #region font
        /// <summary>
        /// The font of the first selected text, else the active font.
        /// </summary>
        public Font GetActualFont() => Styled(s => s is TextShape).Cast<TextShape>().FirstOrDefault()?.font ?? ActiveFont;

        public bool CanChangeFont() => selected.Count == 0 || Styled(s => s is TextShape).Any();

        public void ChangeFontFace(string face) => ChangeFont(Strings.CmdChangeFont, f => f.Face = face);

        public void ChangeFontSize(double size) => ChangeFont(Strings.CmdChangeFontSize, f => f.Size = size);

        public void ChangeFontStyle(FontStyles style) => ChangeFont(Strings.CmdChangeFontStyle, f =>
        {
            f.Style = style;
            // Weight follows the Bold flag: Bold|Italic gives Bold weight, Italic alone gives
            // Normal.
            f.Weight = (style & FontStyles.Bold) != 0 ? FontWeight.Bold : FontWeight.Normal;
        });

        public void ChangeFontColor(Color color) => ChangeFont(Strings.CmdChangeFontColour, f => f.Foreground = color);

        /// <summary>
        /// Changes the font of the selected texts (their size follows), or the active font when
        /// no text is selected.
        /// </summary>
        private void ChangeFont(string title, Action<Font> change)
        {
            // Unlike fill and pen, the active font is used whenever no text is among the
            // selection, so a selection of only rectangles still changes the active font.
            var texts = Styled(s => s is TextShape).Cast<TextShape>().ToList();
            if (texts.Count == 0)
            {
                var font = ActiveFont.Clone();
                change(font);
                ActiveFont = font;
                return;
            }
            var old = texts.ToDictionary(s => (Shape)s, s => s.font);
            PushCommand(PageEdit(title, () => texts,
                () => texts.ForEach(t =>
                {
                    var font = t.font.Clone();
                    change(font);
                    t.font = font;
                    // Measure runs after the new font is set on each text, each time the command
                    // is done.
                    Measure(t);
                }),
                d => RaiseFontChanged(new FontEventArgs { OldFonts = old, Executed = d })));
        }
        #endregion

        /// <summary>
        /// The selected shapes and the members of selected groups that match.
        /// </summary>
        private IEnumerable<Shape> Styled(Func<Shape, bool> match)
            => Deep(selected).Where(s => !(s is JackShape) && !(s is HubShape) && match(s));
    }
}
