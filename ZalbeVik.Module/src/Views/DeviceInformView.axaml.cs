using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Page of the device window. What the connected device reports, with shutdown, apply and
    /// undo (DeviceInformViewModel).
    /// </summary>
    public class DeviceInformView : UserControl
    {
        public DeviceInformView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
