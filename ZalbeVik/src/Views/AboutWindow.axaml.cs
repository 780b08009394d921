using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZalbeVik.Views
{
    /// <summary>
    /// Borderless About dialog; with no system title bar or close button, releasing any key is the
    /// only way this class closes it.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        // Метод инициализации графического интерфейса окна
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        // Метод обработчика события отпускания кнопки клавиатуры
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key release closes the dialog, including a key whose press began before the
            // window opened.
            Close(); // закрываем окно
        }
    }
}
