using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Dockable panel listing the project's macro templates (MacroTypeViewModel) with create, open,
    /// delete and info commands; it exposes itself as the panel body.
    /// </summary>
    public class MacroTypeView : PanelView
    {
        public MacroTypeView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override string Title => Culture.Strings.MacroTypesTitleWindow;
    }
}
