/*
 * Avalonia dialog loaded from its XAML markup; when its close handler runs, it ends the dialog
 * with the entered book name or with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using System;

namespace ZalbeVik.Module.Views
{
    public class BookNameDialog : Window
    {
        public BookNameDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void OnCloseWindow(object sender, System.EventArgs e)
        {
            // Only BookNameEventArgs carry a name; any other argument type, or null, closes the
            // dialog with a null result.
            BookNameEventArgs args = e as BookNameEventArgs;
            if (args != null)
            {
                Close(args.Name);
                return;
            }
            Close(null);
        }
    }
}
