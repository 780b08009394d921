/*
 * Hosts the home pages: each child page is wrapped in a HomeVM for the tab list, and selecting a
 * tab makes visible the children whose Mode matches it and hides all others.
 */
using ZalbeVik.Reactive;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZalbeVik.Module.ViewModels
{
    public class HomeViewModel : ViewModel
    {
        private List<IHomeViewModel> childViewModels;

        public ObservableCollection<HomeVM> Views { get; private set; } = new ObservableCollection<HomeVM>();

        private HomeVM selectedView;

        /// <summary>
        /// Tabs follow the order of the arguments, and the first one is selected at once, so
        /// showing it also runs its Visible setter. With no children, Views[0] throws.
        /// </summary>
        public HomeViewModel(params IHomeViewModel[] param)
        {
            this.childViewModels = new List<IHomeViewModel>(param);

            childViewModels.ForEach(c => Views.Add(new HomeVM(c)));

            SelectedView = Views[0];
        }
    
        public HomeVM SelectedView
        {
            get => selectedView;

            set
            {
                // The mode is read from the new value, so assigning null throws.
                selectedView = value;
                UpdateView(selectedView.Mode);
                OnPropertyChanged(nameof(SelectedView));
            }
        }

        private void UpdateView(HomeMode mode)
        {
            foreach (var item in childViewModels)
            {
                // Every child with the matching mode becomes visible. If two children share a
                // mode, both are shown.
                item.Visible = (item.Mode == mode);
            }
        }
    }

    /// <summary>
    /// Tab adapter for one child: Title and Mode pass through, and IsEnabled reads and writes the
    /// child's Enable, raising its own change notification.
    /// </summary>
    public class HomeVM : ViewModel
    {
        private readonly IHomeViewModel source;
        public HomeVM(IHomeViewModel source)
        {
            this.source = source;
        }
        public string Title => source.Title;

        public HomeMode Mode => source.Mode;

        public bool IsEnabled
        {
            get => source.Enable;
            set
            {
                source.Enable = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }
    }
}
