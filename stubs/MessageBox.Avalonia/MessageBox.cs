// Stand-in for the MessageBox.Avalonia package (its Avalonia 0.10-era API), which no registry here
// serves. It holds only what ZalbeVik.DialogService calls: a real Avalonia window with the text and
// the buttons that returns the button pressed.
using System.Collections.Generic;
using System.Threading.Tasks;
using Application = Avalonia.Application;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using MessageBox.Avalonia.DTO;
using MessageBox.Avalonia.Enums;

namespace MessageBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, YesNo, OkCancel, OkAbort, YesNoCancel }

    public enum ButtonResult { Ok, Yes, No, Abort, Cancel, None }

    public enum Icon { None, Error, Info, Plus, Warning }

    public enum Style { Windows }
}

namespace MessageBox.Avalonia.DTO
{
    public class MessageBoxStandardParams
    {
        public ButtonEnum ButtonDefinitions { get; set; } = ButtonEnum.Ok;
        public string ContentTitle { get; set; } = string.Empty;
        public string ContentMessage { get; set; } = string.Empty;
        public Icon Icon { get; set; } = Icon.None;
        public Style Style { get; set; } = Style.Windows;
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterScreen;
    }
}

namespace MessageBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static MessageBoxWindow GetMessageBoxStandardWindow(MessageBoxStandardParams @params) => new MessageBoxWindow(@params);
    }

    /// <summary>
    /// One message box; closing it without a button gives its refusing button: Cancel where the box
    /// has one, else No, else None.
    /// </summary>
    public class MessageBoxWindow
    {
        readonly MessageBoxStandardParams p;

        public MessageBoxWindow(MessageBoxStandardParams @params)
        {
            p = @params;
        }

        /// <summary>
        /// Modal to the owner when the owner is shown; Avalonia 11 refuses a dialog with a hidden
        /// owner, so before the main window is up (start-up messages) the box is shown on its own.
        /// </summary>
        public Task<ButtonResult> ShowDialog(Window owner)
        {
            var window = Build(out var result);
            var tcs = new TaskCompletionSource<ButtonResult>();
            window.Closed += (s, e) => tcs.TrySetResult(result.Value);
            if (owner != null && owner.IsVisible)
            {
                window.ShowDialog(owner);
            }
            else
            {
                // This box must not count as the app's last window closing (which ends the app
                // before it has started): the shutdown mode is held until the box has closed.
                var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                if (lifetime != null && lifetime.ShutdownMode != ShutdownMode.OnExplicitShutdown)
                {
                    var mode = lifetime.ShutdownMode;
                    lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    window.Closed += (s, e) => Dispatcher.UIThread.Post(() => lifetime.ShutdownMode = mode);
                }
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Show();
            }
            return tcs.Task;
        }

        Window Build(out StrongBox result)
        {
            var box = new StrongBox();
            result = box;
            var buttons = new List<(string, ButtonResult)>();
            switch (p.ButtonDefinitions)
            {
                case ButtonEnum.Ok: buttons.Add(("OK", ButtonResult.Ok)); break;
                case ButtonEnum.YesNo: buttons.Add(("Yes", ButtonResult.Yes)); buttons.Add(("No", ButtonResult.No)); break;
                case ButtonEnum.OkCancel: buttons.Add(("OK", ButtonResult.Ok)); buttons.Add(("Cancel", ButtonResult.Cancel)); break;
                case ButtonEnum.OkAbort: buttons.Add(("OK", ButtonResult.Ok)); buttons.Add(("Abort", ButtonResult.Abort)); break;
                case ButtonEnum.YesNoCancel: buttons.Add(("Yes", ButtonResult.Yes)); buttons.Add(("No", ButtonResult.No)); buttons.Add(("Cancel", ButtonResult.Cancel)); break;
            }
            box.Value = buttons.Exists(b => b.Item2 == ButtonResult.Cancel) ? ButtonResult.Cancel
                : buttons.Exists(b => b.Item2 == ButtonResult.No) ? ButtonResult.No : ButtonResult.None;

            var window = new Window
            {
                Title = p.ContentTitle ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                MinWidth = 320,
                MaxWidth = 640,
                ShowInTaskbar = false,
                WindowStartupLocation = p.WindowStartupLocation
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new global::Avalonia.Thickness(16, 0, 16, 16) };
            foreach (var (text, value) in buttons)
            {
                var button = new Button { Content = text, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
                button.Click += (s, e) => { box.Value = value; window.Close(); };
                panel.Children.Add(button);
            }

            var body = new DockPanel { Margin = new global::Avalonia.Thickness(16) };
            var sign = IconSign(p.Icon);
            if (sign != null)
            {
                DockPanel.SetDock(sign, Dock.Left);
                body.Children.Add(sign);
            }
            body.Children.Add(new TextBlock { Text = p.ContentMessage ?? string.Empty, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

            var root = new DockPanel();
            DockPanel.SetDock(panel, Dock.Bottom);
            root.Children.Add(panel);
            root.Children.Add(body);
            window.Content = root;
            // The box becomes the active window and takes the keyboard focus, so that keys reach it
            // (also when a mouse click opened it) and not the window behind it.
            window.Opened += (s, e) => { window.Activate(); panel.Children[0].Focus(); };

            // Enter presses the first button, Escape closes the box as the close button does.
            window.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter && buttons.Count > 0) { box.Value = buttons[0].Item2; window.Close(); }
                else if (e.Key == Key.Escape) window.Close();
            };
            return window;
        }

        static Control IconSign(Icon icon)
        {
            string text;
            IBrush brush;
            switch (icon)
            {
                case Icon.Error: text = "×"; brush = Brushes.Firebrick; break;
                case Icon.Info: text = "i"; brush = Brushes.SteelBlue; break;
                case Icon.Warning: text = "!"; brush = Brushes.DarkOrange; break;
                case Icon.Plus: text = "?"; brush = Brushes.SteelBlue; break;
                default: return null;
            }
            var grid = new Grid { Width = 32, Height = 32, Margin = new global::Avalonia.Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
            grid.Children.Add(new Ellipse { Fill = brush });
            grid.Children.Add(new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return grid;
        }

        sealed class StrongBox
        {
            public ButtonResult Value;
        }
    }
}
