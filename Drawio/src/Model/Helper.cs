using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Drawio
{
    public static class Helper
    {
        public static Avalonia.Media.Color ToSys(this Drawio.Media.Color c)
            => Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B);

        public static Drawio.Media.Color ToDrawio(this Avalonia.Media.Color c)
            => Drawio.Media.Color.FromArgb(c.A, c.R, c.G, c.B);

        public static uint ColorToUint(this Drawio.Media.Color c) => c.ToUInt32();

        public static uint ColorToUint(this Avalonia.Media.Color c) => c.ToUInt32();

        /// <summary>
        /// Loaded handler of a tool bar: hides its overflow parts (controls named
        /// "OverflowGrid" or "OverflowButton"), which a docked tool bar never needs.
        /// </summary>
        public static void HideArrowsToolbar(object sender, RoutedEventArgs e)
        {
            if (sender is Avalonia.Visual v)
            {
                foreach (var c in v.GetVisualDescendants().OfType<Control>())
                    if (c.Name == "OverflowGrid" || c.Name == "OverflowButton")
                        c.IsVisible = false;
            }
        }
    }
}
