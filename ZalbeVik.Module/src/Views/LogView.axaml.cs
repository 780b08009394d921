/*
 * Log panel control that loads its layout from the paired XAML and presents itself through IView,
 * with a localized title.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using IxmeDex.Core;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.Views
{
    /// <summary>
    /// Панель логов
    /// </summary>
    public class LogView : UserControl, IView
    {
        /// <summary>
        /// Starts false and changes only through Visible.
        /// </summary>
        private bool visible = false;

        /// <summary>
        /// Конструктор
        /// </summary>
        public LogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }        

        public string Title => Strings.LogTitleWindow;
        /// <summary>
        /// Returns the control itself, so a host can place it directly.
        /// </summary>
        public object Body => this;
        public bool Visible
        {
            // Only stores the flag; the control's own IsVisible is left unchanged.
            get => visible;
            set => visible = value;
        }
    }
}
