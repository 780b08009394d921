using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Page of the device window. Checks whether the open project may be loaded into the device,
    /// and loads it (DeviceLoaderViewModel).
    /// </summary>
    public class DeviceLoaderView : UserControl
    {
        public DeviceLoaderView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
