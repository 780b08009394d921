/*
 * Groups brushes and text settings as public, mutable fields with red defaults: Stroke and Fill,
 * plus Tv-prefixed settings for white bold text of size 10 on a red background. Each instance
 * creates its own brushes. The padding is left 2, top 2, right 2 and bottom 0, and the border is
 * zero-width and transparent.
 */
using Avalonia.Media;

namespace Drawio
{
    public class DebugProps
    {
        public Brush Stroke = new SolidColorBrush(Colors.Red, 1);
        public Brush Fill = new SolidColorBrush(Colors.Red, 1);
        public Brush TvForeground = new SolidColorBrush(Colors.White, 1);
        public FontWeight TvFontWeight = FontWeight.Bold;
        public double TvFontSize = 10;
        public Avalonia.Thickness TvPadding = new Avalonia.Thickness(2, 2, 2, 0);
        public Brush TvBackground = new SolidColorBrush(Colors.Red, 1);
        public Avalonia.Thickness TvBorderThickness = new Avalonia.Thickness(0);
        public Brush TvBorderBrush = new SolidColorBrush(Colors.Transparent, 1);
    }
}
