using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using IxmeDex.Core;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Sets a new lock password for a macro template: the password is typed twice, and OK closes
    /// with true only when both are the same and not empty; Cancel closes with false.
    /// </summary>
    public class MacroTypeNewPasswordDialog : Window
    {
        private readonly IDialogService dialogService;
        private readonly TextBox txPassword;
        private readonly TextBox txConfirm;

        public MacroTypeNewPasswordDialog(IDialogService dialogService)
        {
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            InitializeComponent();
            txPassword = this.FindControl<TextBox>(nameof(txPassword)) ?? throw new ArgumentNullException(nameof(txPassword));
            txConfirm = this.FindControl<TextBox>(nameof(txConfirm)) ?? throw new ArgumentNullException(nameof(txConfirm));
            Opened += (s, e) => txPassword.Focus();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            string password = txPassword.Text ?? string.Empty;
            if (password.Length == 0 || !password.Equals(txConfirm.Text ?? string.Empty))
            {
                dialogService.ShowMessage(Strings.PasswordConfirmError, ShowBoxButton.OK, ShowBoxImage.Error);
                txConfirm.Focus();
                return;
            }
            Close(true);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
