/*
 * Code-behind for an info panel that only loads its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    public class HomeInfoView : UserControl
    {
        public HomeInfoView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
