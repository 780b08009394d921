using Avalonia.Controls;
using IxmeDex.Core;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Dockable panel that exposes itself as the panel body; IsVisible follows Visible, so hiding
    /// the panel also removes it from layout.
    /// </summary>
    public abstract class PanelView : UserControl, IView
    {
        private bool visible = false;

        public abstract string Title { get; }

        public object Body => this;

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
