using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Drawio
{
    /// <summary>
    /// Toolbar picker for the pen: colour, transparency, thickness and dash of the selection
    /// (or of the active pen when nothing is selected).
    /// </summary>
    public class PenPicker : UserControl
    {
        public PenPicker()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void BindEditor(DrawingEditor editor, string[] colors)
        {
            DataContext = new PenPickerViewModel(editor, colors);
        }

        private void Transparent_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as PenPickerViewModel)?.SetTransparent();
        }
    }
}
