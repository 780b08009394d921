/*
 * Holds the list offered by the book import dialog and the entry chosen from it. Both commands are
 * created on first access and then cached. Each raises OnCloseWindow: OK passes an empty EventArgs
 * and Cancel passes null arguments.
 */
using ZalbeVik.Reactive;
using Drawio.Stencils;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class BookImportViewModel : ViewModel
    {
        private ReactiveCommand<Unit, Unit> okCommand;
        private ReactiveCommand<Unit, Unit> cancelCommand;

        public event EventHandler OnCloseWindow;

        public ObservableCollection<Book> BookItems { get; } = new ObservableCollection<Book>();

        public ReactiveCommand<Unit, Unit> OkCommand => okCommand ?? (okCommand = ReactiveCommand.Create(() =>
        {
            OnCloseWindow(this, new EventArgs());
        }));

        public ReactiveCommand<Unit, Unit> CancelCommand => cancelCommand ?? (cancelCommand = ReactiveCommand.Create(() =>
        {
            OnCloseWindow?.Invoke(this, null);
        }));

        /// <summary>
        /// The caller reads this after the dialog closes to decide what to import.
        /// </summary>
        public Book SelectedBookItem { get; set; }
    }
}
