using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Device control window (DeviceViewModel): connection, message log and the Inform, Loader and
    /// License pages, whose data contexts Module.DeviceControl sets through the fields below.
    /// </summary>
    public class DeviceWindow : Window
    {
        internal readonly DeviceInformView deviceInformView;
        internal readonly DeviceLoaderView deviceLoaderView;
        internal readonly DeviceLicenseView deviceLicenseView;

        public DeviceWindow()
        {
            InitializeComponent();
            deviceInformView = this.FindControl<DeviceInformView>(nameof(deviceInformView)) ?? throw new ArgumentNullException(nameof(deviceInformView));
            deviceLoaderView = this.FindControl<DeviceLoaderView>(nameof(deviceLoaderView)) ?? throw new ArgumentNullException(nameof(deviceLoaderView));
            deviceLicenseView = this.FindControl<DeviceLicenseView>(nameof(deviceLicenseView)) ?? throw new ArgumentNullException(nameof(deviceLicenseView));
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close(true);
        }
    }
}
