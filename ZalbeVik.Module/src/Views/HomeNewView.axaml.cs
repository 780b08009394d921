/*
 * Code-behind that loads its XAML on construction and offers a helper that builds a horizontally
 * wrapping panel.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    public class HomeNewView : UserControl
    {
        public HomeNewView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Items flow left to right and wrap onto new rows.
        /// </summary>
        private static WrapPanel CreateItemsPanel()
        {
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }
    }
}
