/*
 * Holds default styling for a hint box: a 2-pixel black border on a yellow background with padding
 * 5, and bold black text of size 14.
 */
using Avalonia.Media;

namespace Drawio
{
    public class HintOptions
    {
        public Brush BorderBrush { get; set; } = new SolidColorBrush(Colors.Black, 1);
        public int BorderThickness { get; set; } = 2;
        public Brush BorderBackground { get; set; } = new SolidColorBrush(Colors.Yellow, 1);
        public int Padding { get; set; } = 5;

        public Brush TextForeground { get; set; } = new SolidColorBrush(Colors.Black, 1);
        public double TextSize { get; set; } = 14;
        public FontWeight TextWeight { get; set; } = FontWeight.Bold;
    }
}
