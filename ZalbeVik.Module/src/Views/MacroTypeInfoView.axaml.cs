using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Lists where a macro template is used (MacroTypeInfoViewModel); closes when the view model
    /// asks for it.
    /// </summary>
    public class MacroTypeInfoView : Window
    {
        public MacroTypeInfoView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public void OnCloseWindow(object sender, System.EventArgs e)
        {
            Close();
        }
    }
}
