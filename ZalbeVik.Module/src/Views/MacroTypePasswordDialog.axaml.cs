using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Asks for the password of a locked macro template; the text goes to
    /// MacroTypePasswordViewModel.Password, and the dialog closes with true on OK, false on Cancel.
    /// </summary>
    public class MacroTypePasswordDialog : Window
    {
        public MacroTypePasswordDialog()
        {
            InitializeComponent();
            Opened += (s, e) => this.FindControl<TextBox>("txPassword")?.Focus();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Close(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
