/*
 * A view model for a fill color picker popup tied to a drawing editor. The constructor builds
 * standard swatches from the given hex strings and custom swatches from the drawing's fills that
 * are not in that list. It subscribes to editor events so ActiveBrush follows the current fill.
 * Opening the popup through IsChecked snapshots the current fill, preselects its swatch and alpha,
 * and only then lets a picked swatch change the editor's fill.
 */
namespace Drawio {
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Reactive;
	using Avalonia;
	using Avalonia.Controls;
	using Avalonia.Markup.Xaml;
	using Avalonia.Media;
	using Avalonia.Controls.Shapes;
	using ReactiveUI;
	using Drawio.Media;
 
	public class FillPickerViewModel : ZalbeVik.Reactive.ViewModel {
		private DrawingEditor drawEditor;
		private Fill fill;

		public double ColorsPanelHeight { get; } = 90;

		public ObservableCollection<Rectangle> Brushes { get; set; } = new ObservableCollection<Rectangle>();
		public ObservableCollection<Rectangle> CustomBrushes { get; set; } = new ObservableCollection<Rectangle>();

		private byte initialAlpha;

		private bool isInitOnOpen;

		public FillPickerViewModel(DrawingEditor editor, string[] colors) {
			drawEditor = editor;
			stdColors = colors;
			fill = drawEditor.GetActualFill();
			if (fill == null) {
				throw new Exception();
			}
			activeBrush = new SolidColorBrush(Helper.ToSys(editor.ActiveFill.Color));

			// Sixteen white placeholder slots come first, so the custom grid always has at least
			// 16 swatches.
			for (int i = 0; i < 16; i++) {
				customColors.Add("#FFFFFFFF");
			}
			foreach (var item in customColors) {
				CustomBrushes.Add(new Rectangle {
					Fill = new SolidColorBrush(Avalonia.Media.Color.Parse(item)),
					StrokeThickness = 1,
				});
			}
			// A fill whose "#"-prefixed hex string is not an exact entry in stdColors fills the
			// next slot in order. The first 16 overwrite placeholders; each later one appends a
			// swatch that the same index then sets. Repeated colors are not merged, so each takes
			// its own slot.
			var numCustom = 0;
			foreach (var f in drawEditor.drawing.Fills) {
				var dupe = $"#{f.Color.ToHexString()}";
				if (!stdColors.Contains(dupe)) {
					if (numCustom >= 16) {
						customColors.Add(dupe);
						CustomBrushes.Add(new Rectangle {
							Fill = new SolidColorBrush(Helper.ToSys(f.Color)),
							StrokeThickness = 1,
						});
					}
					customColors[numCustom] = dupe;
					CustomBrushes[numCustom].Fill = new SolidColorBrush(Helper.ToSys(f.Color));
					numCustom++;
				}

			}
			drawEditor.OnSelected += _editor_OnSelected;
			drawEditor.OnFillChanged += _editor_OnSelected;
			drawEditor.OnActiveFillChanged += _editor_OnActiveFillChange;
			
			selectedCustomBrush = CustomBrushes[0];

			foreach (var item in stdColors) {
				Brushes.Add(new Rectangle {
					Fill = new SolidColorBrush(Avalonia.Media.Color.Parse(item)),
					StrokeThickness = 1,
				});
			}
			selectedBrush = Brushes[0];

			// Integer division, so 24 colors give 3 rows and a height of 54. This replaces the
			// initial 90.
			var rows = stdColors.Length / 8;
			ColorsPanelHeight = rows * 18;
		}

		private Rectangle selectedBrush;
		public Rectangle SelectedBrush {
			set {
					selectedBrush = value;
					OnPropertyChanged(nameof(SelectedBrush));
				// popupOpen clears this flag while it restores the selection, so that restore does
				// not write back to the editor. A pick made later closes the popup and recolors
				// the fill.
				if (isInitOnOpen) {
					this.IsChecked = false;
					if (value?.Fill is SolidColorBrush b) 
						drawEditor.ChangeFillColor(Helper.ToDrawio(b.Color) );
					 
				}

			}
			get {
				return selectedBrush;
			}
		}

		private bool canChangeColor;
		public bool CanChangeColor {
			set {
				canChangeColor = value;
				OnPropertyChanged(nameof(CanChangeColor));
			}
			get {
				return canChangeColor;
			}
		}

		private byte alphaValue;
		public byte AlphaValue {
			set {
				alphaValue = value;
				OnPropertyChanged(nameof(AlphaValue));
			}
			get {
				return alphaValue;
			}
		}

		private Rectangle selectedCustomBrush;
		public Rectangle SelectedCustomBrush {
			set {
				selectedCustomBrush = value;
				OnPropertyChanged(nameof(SelectedCustomBrush));
			}
			get {
				return selectedCustomBrush;
			}
		}

		private SolidColorBrush activeBrush;
		public SolidColorBrush ActiveBrush {
			set {
				activeBrush = value;
				OnPropertyChanged(nameof(ActiveBrush));
			}
			get {
				return activeBrush;
			}
		}

		/// <summary>
		/// Handles both OnSelected and OnFillChanged, reading the fill again each time.
		/// </summary>
		private void _editor_OnSelected(object sender, EventArgs e) {
			ActiveBrush = new SolidColorBrush(Helper.ToSys(drawEditor.GetActualFill().Color));
		}

		private void _editor_OnActiveFillChange(object sender, EventArgs e) {
			ActiveBrush = new SolidColorBrush(Helper.ToSys(drawEditor.ActiveFill.Color));
		}

		readonly string[] stdColors = { };
		readonly List<string> customColors = new List<string>();

		private ReactiveCommand<Unit, Unit> currentCommand;
		/// <summary>
		/// Pushes the ActiveBrush color onto the fill. It is enabled while the editor has at least
		/// one selected item.
		/// </summary>
		public ReactiveCommand<Unit, Unit> CurrentCommand => currentCommand ?? (currentCommand = ReactiveCommand.Create(
			() => {
				drawEditor.ChangeFillColor(Helper.ToDrawio(activeBrush.Color));
			}, new ZalbeVik.Reactive.PropertyBool(this, o => drawEditor.Selected.Count() > 0).WhenAnyValue(x => x.IsTrue)
			));

		private ReactiveCommand<Unit, Unit> applyAlphaCommand;
		public ReactiveCommand<Unit, Unit> ApplyAlphaCommand => applyAlphaCommand ?? (applyAlphaCommand = ReactiveCommand.Create(
			() => {
				// Starts from the fill captured when the popup opened, replaces only its alpha,
				// and closes the popup. It is enabled only while AlphaValue differs from the alpha
				// seen at open.
				var color = fill.Color;
				IsChecked = false;
				color.A = AlphaValue;
				drawEditor.ChangeFillColor(color);
			},
			new ZalbeVik.Reactive.PropertyBool(this, o => AlphaValue != initialAlpha).WhenAnyValue(x => x.IsTrue)
			));

		private bool isChecked;
		public bool IsChecked {
			set {
				// Only a real change acts. Opening runs popupOpen before the flags are stored, and
				// both change notifications follow.
				if (value != isChecked) {
					if (value) {
						popupOpen();
					}
					isPopupOpen = value;
					isChecked = value;
					OnPropertyChanged(nameof(IsPopupOpen));
					OnPropertyChanged(nameof(IsChecked));
				}
			}
			get {
				return isChecked;
			}
		}

		private void popupOpen() {
			isInitOnOpen = false;
			CanChangeColor = drawEditor.CanChangeFillColor();
			fill = drawEditor.GetActualFill();
			if (fill == null) {
				throw new Exception();
			}
			// 0xFF000000 is ORed into the fill's packed value before it is compared with each
			// swatch. With no match, FirstOrDefault yields null and no swatch is selected.
			var s = Helper.ColorToUint(fill.Color);
			SelectedBrush = Brushes.Where(b => b.Fill is SolidColorBrush scb && Helper.ColorToUint(scb.Color).Equals(0xFF000000 | s)).FirstOrDefault();
			AlphaValue = fill.Color.A;
			initialAlpha = AlphaValue;
			isInitOnOpen = true;
		}

		private bool isPopupOpen;

		public bool IsPopupOpen {
			set {
				// A true value is ignored. Only closing is passed through IsChecked, which keeps
				// both flags equal.
				if (!value) IsChecked = false;
			}
			get => isPopupOpen;
		}

	}
}
