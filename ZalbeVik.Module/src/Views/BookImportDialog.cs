/*
 * Avalonia dialog loaded from its XAML markup; its close handler ends the dialog with a boolean
 * result for the code awaiting it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    public class BookImportDialog : Window
    {
        public BookImportDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void OnCloseWindow(object sender, System.EventArgs e)
        {
            // Null event arguments give false; any non-null arguments give true.
            if (e == null)
            {
                Close(false);
                return;
            }
            Close(true);
        }
    }
}
