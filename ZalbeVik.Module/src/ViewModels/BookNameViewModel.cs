/*
 * Backs the book-name prompt. OK is enabled only while the validation delegate given to the
 * constructor accepts Name, and it raises OnCloseWindow with a BookNameEventArgs carrying Name.
 * Cancel raises the same event with null arguments.
 */
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// VM диалога ввода имени книги.
    /// </summary>
    public class BookNameViewModel : ViewModel
    {
        private readonly ValidateBookName validate;
        private string name;
        private ReactiveCommand<Unit, Unit> okCommand;
        private ReactiveCommand<Unit, Unit> cancelCommand;

        public event EventHandler OnCloseWindow;

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public BookNameViewModel(ValidateBookName validate)
        {
            this.validate = validate ?? throw new ArgumentNullException(nameof(validate));
        }

        /// <summary>
        /// The enabling condition is a PropertyBool over this view model that evaluates
        /// validate(Name) and is observed through its IsTrue value. The Name setter raises
        /// PropertyChanged for it.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OkCommand => okCommand ?? (okCommand =
            ReactiveCommand.Create(() =>
        {
            OnCloseWindow.Invoke(this, new BookNameEventArgs(Name));
        }
         , new PropertyBool(this, a => validate(Name)).WhenAnyValue(x => x.IsTrue)));

        public ReactiveCommand<Unit, Unit> CancelCommand => cancelCommand ?? (cancelCommand = ReactiveCommand.Create(() =>
        {
            OnCloseWindow?.Invoke(this, null);
        }));
    }
}
