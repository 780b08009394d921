/*
 * Backs a stencil-name prompt. OK is enabled only while Name is non-null and non-empty, so
 * whitespace-only text still enables it, and no uniqueness check is made. OK raises OnCloseWindow
 * with a StencilNameEventArgs carrying Name, and Cancel raises the event with null arguments.
 */
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class StencilNameViewModel : ViewModel
    {
        private string name;
        private ReactiveCommand<Unit, Unit> okCommand;
        private ReactiveCommand<Unit, Unit> cancelCommand;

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

        public event EventHandler OnCloseWindow;

        public ReactiveCommand<Unit, Unit> OkCommand => okCommand ?? (okCommand = ReactiveCommand.Create(() =>
        {
            OnCloseWindow.Invoke(this, new StencilNameEventArgs(Name));
        },  new PropertyBool(this, a => !string.IsNullOrEmpty(Name)).WhenAnyValue(x => x.IsTrue)));

        public ReactiveCommand<Unit, Unit> CancelCommand => cancelCommand ?? (cancelCommand = ReactiveCommand.Create(() =>
        {
            OnCloseWindow?.Invoke(this, null);
        }));
    }
}
