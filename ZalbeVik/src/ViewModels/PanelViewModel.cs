/*
 * Wraps an IView as a panel entry, exposing its title and body, a tab visibility flag, and a menu
 * command that brings the view into view.
 */
using System;
using IxmeDex.Core;
using ZalbeVik.Reactive;
using ReactiveUI;

namespace ZalbeVik.ViewModels
{
    public class PanelViewModel : ViewModel
    {
        private readonly IView view;
        private bool tabVisible;
        private ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> menuCommand;

        public string Title => view.Title;
        public object PanelContent => view.Body;
        public bool Checkable => true;

        /// <summary>
        /// The setter raises the change notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool TabVisible
        {
            get => tabVisible;
            set
            {
                tabVisible = value;
                OnPropertyChanged("TabVisible");
            }
        }

        public PanelViewModel(IView view)
        {
            this.view = view ?? throw new ArgumentNullException(nameof(view));
            // Tabs start out shown.
            tabVisible = true;
        }

        /// <summary>
        /// Built once on first access, the command sets Visible only when it is false, so an
        /// already visible view is left untouched.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> MenuCommand => menuCommand ??=
            ReactiveCommand.Create(() =>
            {
                if (!view.Visible)
                    view.Visible = true;
            });
    }
}
