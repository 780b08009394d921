using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Asks for the name of a new library stencil; closes with the name, or null when cancelled.
    /// </summary>
    public class StencilNameDialog : Window
    {
        public StencilNameDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void OnCloseWindow(object sender, System.EventArgs e)
        {
            StencilNameEventArgs args = e as StencilNameEventArgs;
            Close(args?.Name);
        }
    }
}
