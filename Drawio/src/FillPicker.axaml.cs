/*
 * Loads its XAML layout when constructed; BindEditor then gives it a view model wrapping the
 * editor and color list.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace Drawio
{
    public class FillPicker : UserControl
    {
        public FillPicker()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void BindEditor(DrawingEditor editor, string[] colors)
        {
            // Each call replaces any earlier view model with a new one.
            this.DataContext = new FillPickerViewModel(editor, colors);
        }
    }
}
