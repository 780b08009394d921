using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Dockable units panel (UnitViewModel): unit type tree and Create, the selected unit's id,
    /// order, property grids and jacks, and in GrdAss the selected link (AssociationViewModel).
    /// </summary>
    public class UnitView : PanelView
    {
        public UnitView()
        {
            InitializeComponent();
            GrdAss = this.FindControl<Grid>(nameof(GrdAss)) ?? throw new ArgumentNullException(nameof(GrdAss));
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// The link section, whose data context Module sets apart from the panel's.
        /// </summary>
        public Grid GrdAss { get; }

        public override string Title => Culture.Strings.UnitTitleWindow;
    }
}
