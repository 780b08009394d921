/*
 * Shows a tree of jump nodes bound to a JumpsViewModel and lets the user drag a jump source out of
 * it. Init binds the view model and tree items, and reselects the current node when it is a jump
 * source or destination. A tunnelling press handler notes the page the model shows, and a
 * left-button drag of a source node restores that page before starting a copy drag-and-drop.
 * Title, Body and Visible let the view be hosted as a panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using IxmeDex.Core;
using ZalbeVik.Module.ViewModels;
using Drawio.Shapes;
using System;

namespace ZalbeVik.Module.Views
{
    public class JumpsView : UserControl, IView
    {

        private TreeView treeView;

        private Drawio.Page pressPage;

        public JumpsView()
        {
            InitializeComponent();

            treeView = this.FindControl<TreeView>("treeView");
            if (treeView == null)
            {
                throw new System.ArgumentNullException(nameof(treeView));
            }
            // Noted before the press selects a node, which may show the page of its jump.
            treeView.AddHandler(PointerPressedEvent, (s, e) => pressPage = (DataContext as JumpsViewModel)?.ShownPage, RoutingStrategies.Tunnel);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private bool visible = false;

        public string Title => Culture.Strings.JumpsTitleWindow;

        public object Body => this;

        public bool Visible
        {
            get => visible;
            // Keeps the control's IsVisible in step with the stored flag.
            set
            {
                if (value == true)
                {
                    IsVisible = true;
                }
                else
                {
                    IsVisible = false;
                }
                visible = value;
            }
        }

        public void Init(JumpsViewModel vm)
        {
            Node node = vm.SelectedNode;
            DataContext = vm;
            treeView.ItemsSource = vm.ItemNodes;
            if (node != null)
            {
                // Other node kinds are left unselected.
                if (node.Source is JumpSrcShape || node.Source is JumpDstShape)
                {
                    node.IsSelected = true;
                }
            }
        }

        private void TreeView_PointerMoved(object sender, PointerEventArgs e)
        {
            Avalonia.Input.PointerPoint pointer = e.GetCurrentPoint(this);
            // Any pointer move with the left button held starts a drag of the current selection.
            if (pointer.Properties.IsLeftButtonPressed)
            {
                StartDrag(e);
            }
        }

        private void StartDrag(PointerEventArgs e)
        {
            if (treeView.SelectedItem != null)
            {
                Node node = (Node)treeView.SelectedItem;
                // Only jump sources can be dragged; destination and other nodes are ignored.
                if (node.Source is JumpSrcShape)
                {
                    DataObject data = new DataObject();
                    data.Set("JumpSrcShape", node.Source);
                    // The target goes on the page that was shown when the drag began.
                    ((JumpsViewModel)DataContext).ShownPage = pressPage;
                    DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
                }
            }
        }
    }
}
