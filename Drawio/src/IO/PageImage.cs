using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Drawio.IO.PNG
{
    /// <summary>
    /// A page drawn at its own size (background and shapes, no grid or selection) as a PNG image.
    /// </summary>
    public static class PageImage
    {
        public static void Save(Page page, Stream stream)
        {
            int width = System.Math.Max(1, page.Width), height = System.Math.Max(1, page.Height);
            // The page's shapes may be shown in a Drawbox: their visuals are put back afterwards.
            var visuals = page.Shapes.Select(s => s.Visual).ToList();
            try
            {
                var canvas = new Canvas { Width = width, Height = height, Background = new SolidColorBrush(page.Color.ToSys()) };
                new Render(canvas) { Page = page };
                canvas.Measure(new Size(width, height));
                canvas.Arrange(new Avalonia.Rect(0, 0, width, height));
                using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
                bitmap.Render(canvas);
                bitmap.Save(stream);
            }
            finally
            {
                for (int i = 0; i < visuals.Count; i++)
                    page.Shapes[i].Visual = visuals[i];
            }
        }
    }
}
