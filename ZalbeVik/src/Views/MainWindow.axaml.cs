using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ZalbeVik.Module.Views;
using ZalbeVik.ViewModels;

namespace ZalbeVik.Views
{
    /// <summary>
    /// Main window: menu, communication choice, the home (portal) view, the module tabs and the
    /// left, right and bottom panel regions whose sizes are kept in Settings.
    /// </summary>
    public partial class MainWindow : Window
    {
        const int SplitterSize = 4;

        // The keys a focused text box edits its text with.
        static readonly KeyGesture[] TextKeys = new[] { "Delete", "Ctrl+A", "Ctrl+Z", "Ctrl+Y", "Ctrl+X", "Ctrl+C", "Ctrl+V" }.Select(KeyGesture.Parse).ToArray();

        // Geometry of the normal (not maximized) window, kept while it is open because Position
        // reads as 0,0 once the window is closed.
        PixelPoint normalPosition;
        Size normalSize;
        MainWindowViewModel viewModel;

        public MainWindow()
        {
            InitializeComponent();

            PositionChanged += (s, e) =>
            {
                if (WindowState == WindowState.Normal)
                    normalPosition = Position;
            };
            Resized += (s, e) =>
            {
                if (WindowState == WindowState.Normal)
                    normalSize = ClientSize;
            };
            Activated += (s, e) => viewModel?.Activated();
            Deactivated += (s, e) => viewModel?.Deactivated();
            Closing += MainWindow_Closing;

            // Avalonia tries the window's key bindings before the focused control sees the key:
            // the bindings of the text keys leave the window while a text box has the focus, so
            // that they edit its text, and act on the drawing otherwise.
            var textKeyBindings = KeyBindings.Where(b => TextKeys.Contains(b.Gesture)).ToList();
            void FollowFocus()
            {
                textKeyBindings.ForEach(b => KeyBindings.Remove(b));
                if (!(FocusManager?.GetFocusedElement() is TextBox))
                    KeyBindings.AddRange(textKeyBindings);
            }
            GotFocus += (s, e) => FollowFocus();
            LostFocus += (s, e) => FollowFocus();

            leftSplitter.DragCompleted += (s, e) => StorePanelSizes();
            rightSplitter.DragCompleted += (s, e) => StorePanelSizes();
            bottomSplitter.DragCompleted += (s, e) => StorePanelSizes();
        }

        /// <summary>
        /// The module's home view shown while the window is in portal view.
        /// </summary>
        public HomeView HomeView => homeView;

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (viewModel != null)
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel = DataContext as MainWindowViewModel;
            if (viewModel != null)
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.LeftPanelWidth):
                case nameof(MainWindowViewModel.RightPanelWidth):
                case nameof(MainWindowViewModel.BottomPanelHeight):
                case nameof(MainWindowViewModel.LeftPanelVisible):
                case nameof(MainWindowViewModel.RightPanelVisible):
                case nameof(MainWindowViewModel.BottomPanelVisible):
                    SyncView();
                    break;
            }
        }

        /// <summary>
        /// Applies the view model's panel sizes to the panel regions; a side with no panels is
        /// collapsed with its splitter.
        /// </summary>
        public void SyncView()
        {
            if (viewModel == null)
                return;

            var columns = projectGrid.ColumnDefinitions;
            var rows = projectGrid.RowDefinitions;
            columns[0].Width = new GridLength(viewModel.LeftPanelVisible ? Math.Max(0, viewModel.LeftPanelWidth) : 0);
            columns[1].Width = new GridLength(viewModel.LeftPanelVisible ? SplitterSize : 0);
            columns[3].Width = new GridLength(viewModel.RightPanelVisible ? SplitterSize : 0);
            columns[4].Width = new GridLength(viewModel.RightPanelVisible ? Math.Max(0, viewModel.RightPanelWidth) : 0);
            rows[1].Height = new GridLength(viewModel.BottomPanelVisible ? SplitterSize : 0);
            rows[2].Height = new GridLength(viewModel.BottomPanelVisible ? Math.Max(0, viewModel.BottomPanelHeight) : 0);
            leftSplitter.IsVisible = leftPanels.IsVisible = viewModel.LeftPanelVisible;
            rightSplitter.IsVisible = rightPanels.IsVisible = viewModel.RightPanelVisible;
            bottomSplitter.IsVisible = bottomPanels.IsVisible = viewModel.BottomPanelVisible;
        }

        /// <summary>
        /// Copies the sizes a splitter drag left in the grid back to the view model.
        /// </summary>
        void StorePanelSizes()
        {
            // A grid that was never shown has no sizes yet.
            if (viewModel == null || !projectGrid.IsVisible)
                return;

            var columns = projectGrid.ColumnDefinitions;
            if (viewModel.LeftPanelVisible)
                viewModel.LeftPanelWidth = (int)Math.Round(columns[0].ActualWidth);
            if (viewModel.RightPanelVisible)
                viewModel.RightPanelWidth = (int)Math.Round(columns[4].ActualWidth);
            if (viewModel.BottomPanelVisible)
                viewModel.BottomPanelHeight = (int)Math.Round(projectGrid.RowDefinitions[2].ActualHeight);
        }

        public void ReadSettings(Settings settings)
        {
            normalPosition = new PixelPoint(settings.Left, settings.Top);
            normalSize = new Size(settings.Width, settings.Height);
            Position = normalPosition;
            Width = settings.Width;
            Height = settings.Height;
            WindowState = settings.State == WindowState.Minimized ? WindowState.Normal : settings.State;

            if (viewModel != null)
            {
                viewModel.LeftPanelWidth = settings.LeftPanelWidth;
                viewModel.RightPanelWidth = settings.RightPanelWidth;
                viewModel.BottomPanelHeight = settings.BottomPanelHeight;
            }
        }

        public void WriteSettings(Settings settings)
        {
            settings.Left = normalPosition.X;
            settings.Top = normalPosition.Y;
            settings.Width = (int)Math.Round(normalSize.Width);
            settings.Height = (int)Math.Round(normalSize.Height);
            settings.State = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;

            if (viewModel != null)
            {
                settings.LeftPanelWidth = viewModel.LeftPanelWidth;
                settings.RightPanelWidth = viewModel.RightPanelWidth;
                settings.BottomPanelHeight = viewModel.BottomPanelHeight;
            }
        }

        /// <summary>
        /// Each open project is asked to close (saving if the user wants); Cancel keeps the window.
        /// </summary>
        void MainWindow_Closing(object sender, WindowClosingEventArgs e)
        {
            StorePanelSizes();
            if (viewModel != null && !viewModel.CanCloseAll())
                e.Cancel = true;
        }
    }
}
