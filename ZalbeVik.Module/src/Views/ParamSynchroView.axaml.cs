using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Compares a parameter's project value with the device's (ParamSynchroViewModel), copies it
    /// either way, and in trace mode writes an edited value to the device.
    /// </summary>
    public class ParamSynchroView : Window
    {
        private readonly ComboBox cbDeviceValue;
        private IDisposable deviceValueBinding;

        public ParamSynchroView()
        {
            InitializeComponent();
            cbDeviceValue = this.FindControl<ComboBox>(nameof(cbDeviceValue)) ?? throw new ArgumentNullException(nameof(cbDeviceValue));
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// The list items are a field of the view model, which a binding cannot read, so they are
        /// handed to the list here. The selection is bound only after the items are there, or the
        /// list would clear DeviceValue.
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            cbDeviceValue.ItemsSource = (DataContext as ParamSynchroViewModel)?.Items;
            deviceValueBinding ??= cbDeviceValue.Bind(SelectingItemsControl.SelectedItemProperty,
                new Binding(nameof(ParamSynchroViewModel.DeviceValue)) { Mode = BindingMode.TwoWay });
            base.OnDataContextChanged(e);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
