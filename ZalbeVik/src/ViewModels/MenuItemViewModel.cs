/*
 * Holds the header text, an optional reactive command and an optional key gesture for one menu
 * item, as plain auto-properties.
 */
using Avalonia.Input;
using ReactiveUI;
using System.Reactive;
using System.Windows.Input;

namespace ZalbeVik.ViewModels
{
    /// <summary>
    /// View-модель пункта меню
    /// </summary>
    public class MenuItemViewModel : Reactive.ViewModel
    {
        #region

        public string? Header { get; set; }
        public ReactiveCommand<Unit, Unit>? Command { get; set; }
        public KeyGesture? Key { get; set; }

        #endregion
    }
}
