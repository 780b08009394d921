using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Shows, sets and resets the value forced on a link of the device
    /// (AssociationForceViewModel).
    /// </summary>
    public class AssociationForceView : Window
    {
        public AssociationForceView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
