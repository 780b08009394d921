/*
 * Hosts four child panels declared in XAML and exposes each through a read-only property. The
 * constructor loads the markup first, then looks up each child by its XAML name and throws
 * ArgumentNullException if any is absent, so the markup must keep those four names.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Module.Views
{
    public class HomeView : UserControl
    {
        public HomeNewView HomeNewView => homeNewView;
        public HomeOpenView HomeOpenView => homeOpenView;
        public HomeOptionsView HomeOptionsView => homeOptionsView;
        public HomeInfoView HomeInfoView => homeInfoView;

        private readonly HomeNewView homeNewView;
        private readonly HomeOpenView homeOpenView;
        private readonly HomeOptionsView homeOptionsView;
        private readonly HomeInfoView homeInfoView;
        public HomeView()
        {
            // Must run before the FindControl lookups, since the named children exist only after
            // the markup is loaded.
            this.InitializeComponent();
            homeNewView = this.FindControl<HomeNewView>("homeNewView");
            // Fails construction rather than leaving the exposed property null.
            if (homeNewView == null)
            {
                throw new System.ArgumentNullException(nameof(homeNewView));
            }

            homeOpenView = this.FindControl<HomeOpenView>("homeOpenView");
            if (homeOpenView == null)
            {
                throw new System.ArgumentNullException(nameof(homeOpenView));
            }

            homeOptionsView = this.FindControl<HomeOptionsView>("homeOptionsView");
            if (homeOptionsView == null)
            {
                throw new System.ArgumentNullException(nameof(homeOptionsView));
            }

            homeInfoView = this.FindControl<HomeInfoView>("homeInfoView");
            if (homeInfoView == null)
            {
                throw new System.ArgumentNullException(nameof(homeInfoView));
            }

        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
