/*
 * Shows two command lists, one for undo and one for redo, and turns a selection in either list
 * into a count on the HistoryViewModel. The constructor loads the markup first and only then looks
 * up both list boxes by name. Each selection handler extends the selection to every item above the
 * chosen one and stores how many items that run covers.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IxmeDex.Core;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.ViewModels;
using System;
using System.Collections.Generic;

namespace ZalbeVik.Module.Views
{
    public class HistoryView : UserControl, IView
    {
        private readonly ListBox lbUndoCommands;
        private readonly ListBox lbRedoCommands;

        public HistoryView()
        {
            InitializeComponent();
            // The lookup uses the field's own name, so the markup element must carry exactly that
            // name; if it is missing, construction stops with an exception.
            lbUndoCommands = this.FindControl<ListBox>(nameof(lbUndoCommands));
            if(lbUndoCommands == null)
            {
                throw new ArgumentNullException(nameof(lbUndoCommands));
            }

            lbRedoCommands = this.FindControl<ListBox>(nameof(lbRedoCommands));
            if (lbRedoCommands == null)
            {
                throw new ArgumentNullException(nameof(lbRedoCommands));
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public string Title => Strings.JournalTitleWindow;
        /// <summary>
        /// The control itself is handed out as the displayed content.
        /// </summary>
        public object Body => this;
        public bool Visible { get; set; }

        private void lbUndoCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var ctrl = sender as ListBox;
            if (ctrl.ItemsSource is IEnumerable<CommandView>)
            {
                var items = new List<CommandView>(ctrl.ItemsSource as IEnumerable<CommandView>);
                var selectedItem = lbUndoCommands.SelectedItem as CommandView;
                // With nothing selected, IndexOf returns -1, the loop below does nothing and the
                // stored count becomes 0.
                var index = items.IndexOf(selectedItem);

                // Choosing the item at index 2 adds items 0 and 1 to the selection, so the run
                // from the top is selected and the count set below is 3.
                for (var i = 0; i < index; i++)
                {
                    if(!ctrl.SelectedItems.Contains(items[i]))
                    {
                        ctrl.SelectedItems.Add(items[i]);
                    }
                }
                
                if (DataContext != null)
                {
                    (DataContext as HistoryViewModel).SelectedUndoCount = index + 1;
                }
            }
        }

        private void lbRedoCommands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var ctrl = sender as ListBox;
            if (ctrl.ItemsSource is IEnumerable<CommandView>)
            {
                // Same steps as the undo handler, applied to the redo list and stored in
                // SelectedRedoCount.
                var items = new AvaloniaList<CommandView>(ctrl.ItemsSource as IEnumerable<CommandView>);
                var selectedItem = lbRedoCommands.SelectedItem as CommandView;
                var index = items.IndexOf(selectedItem);

                for (var i = 0; i < index; i++)
                {
                    if (!ctrl.SelectedItems.Contains(items[i]))
                    {
                        ctrl.SelectedItems.Add(items[i]);
                    }
                }

                if (DataContext != null)
                {
                    (DataContext as HistoryViewModel).SelectedRedoCount = index + 1;
                }
            }
        }
    }
}
