using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Compares a link's quality mask and prep flags in the project with those on the device
    /// (AssociationSynchroViewModel) and copies them either way.
    /// </summary>
    public class AssociationSynchroView : Window
    {
        public AssociationSynchroView()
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
