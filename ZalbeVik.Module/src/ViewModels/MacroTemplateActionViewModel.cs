/*
 * Backs a dialog whose MessageText inserts MacroTypeLabel into a localized template and whose
 * three Check flags hold the chosen option. Continue raises OnCloseWindow so the owner can read
 * them. None of these properties raise change notification.
 */
using ZalbeVik.Module.Culture;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class MacroTemplateActionViewModel : ViewModel
    {
        private ReactiveCommand<Unit, Unit> continueCommand;

        public event EventHandler OnCloseWindow;

        public string MacroTypeLabel { get; set; }

        public string MessageText => string.Format(Strings.MacroTemplateImportExistsText, MacroTypeLabel);

        public bool CheckNotAdd { get; set; }

        public bool CheckReplace { get; set; }

        public bool CheckNew { get; set; }

        public ReactiveCommand<Unit, Unit> ContinueCommand => continueCommand ?? (continueCommand =
            ReactiveCommand.Create(() =>
            {
                OnCloseWindow.Invoke(this, new EventArgs());
            }));
    }
}
