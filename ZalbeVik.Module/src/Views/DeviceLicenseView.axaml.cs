using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Page of the device window. Saves the device key and uploads a licence
    /// (DeviceLicenseViewModel).
    /// </summary>
    public class DeviceLicenseView : UserControl
    {
        public DeviceLicenseView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
