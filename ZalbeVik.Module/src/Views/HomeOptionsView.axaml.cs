/*
 * Code-behind for an options panel; constructing it loads its XAML markup, nothing more.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    public class HomeOptionsView : UserControl
    {
        public HomeOptionsView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
