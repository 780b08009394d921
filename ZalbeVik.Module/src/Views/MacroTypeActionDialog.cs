/*
 * Avalonia dialog loaded from its XAML markup; its close handler always ends the dialog with true
 * as the result, whatever sender or arguments it receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using System;

namespace ZalbeVik.Module.Views
{
    public class MacroTypeActionDialog : Window
    {
        public MacroTypeActionDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void OnCloseWindow(object sender, System.EventArgs e)
        {
            Close(true);
        }
    }
}
