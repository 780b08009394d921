using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IxmeDex.Core;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Dockable panel listing the project's macro templates (MacroTypeViewModel) with create, open,
    /// delete and info commands; it exposes itself as the panel body.
    /// </summary>
    public class MacroTypeView : UserControl, IView
    {
        private bool visible = false;

        public MacroTypeView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public string Title => Culture.Strings.MacroTypesTitleWindow;

        public object Body => this;

        /// <summary>
        /// IsVisible follows the flag, so hiding the panel also removes it from layout.
        /// </summary>
        public bool Visible
        {
            get => visible;
            set
            {
                IsVisible = value;
                visible = value;
            }
        }
    }
}
