/*
 * Relays the file grid's events to the HomeOpenViewModel held in DataContext: a double tap opens
 * files, and each selection change passes the current selection along.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Module.Views
{
    public class HomeOpenView : UserControl
    {
        public HomeOpenView()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void DataGrid_DoubleTapped(object sender, RoutedEventArgs e)
        {
            HomeOpenViewModel vm = this.DataContext as HomeOpenViewModel;
            vm.OpenFileCommand();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HomeOpenViewModel vm = this.DataContext as HomeOpenViewModel;
            // Passes the grid's whole SelectedItems list, not just the items added or removed by
            // this change.
            vm.SelectedFiles((sender as DataGrid).SelectedItems);
        }

    }
}
