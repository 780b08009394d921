/*
 * Creates an ellipse from a drag. Draw snaps each pointer coordinate with editor.Arrange and shows
 * a preview Ellipse on the mark canvas from Start to Stop. On Stop it asks the editor to draw the
 * ellipse. If the dragged box is narrower or shorter than one grid step, it only selects the shape
 * under the pointer instead.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Drawio.Shapes;

namespace Drawio.Tools
{
    /// <summary>
    /// Sealed class ElliTool used for create a new ellipse.
    /// </summary>
    internal sealed class ElliTool : Tool
    {
        private Ellipse charact;
        /// <summary>
        /// Corner where the drag began, kept for Resume and Stop.
        /// </summary>
        private double startX;
        private double startY;

        /// <summary>
        /// Constructor of Elli.
        /// </summary>
        /// <param name="driver">Driver</param>
        public ElliTool(Driver driver) : base(driver)
        {
            charact = new Ellipse()
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
        }

        public override Cursor Cursor
        { get { return Resource.CrEllipse; } }
        public override Type ShapeType
        {
            get
            {
                return typeof(ElliShape);
            }
        }
        public override DrawTool DrawTool
        {
            get
            {
                return DrawTool.Ellipse;
            }
        }

        public override void Draw(DrawState state, double x, double y)
        {
            editor.Arrange(ref x);
            editor.Arrange(ref y);
            if(state == DrawState.Start)
            {
                startX = x;
                startY = y;
                Canvas.SetLeft(charact, x);
                Canvas.SetTop(charact, y);
                charact.Width = 0;
                charact.Height = 0;
                canvas.Children.Add(charact);
            }
            else if(state == DrawState.Resume)
            {
                // The box spans the start corner and the current point, with the Shift key state
                // passed to Rect.Normalize.
                var r = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
                Canvas.SetLeft(charact, r.X);
                Canvas.SetTop(charact, r.Y);
                // The preview is drawn one unit larger than the box, so a 40-unit width shows as
                // 41.
                charact.Width = r.Width + Arranged;
                charact.Height = r.Height + Arranged;
            }
            else if(state == DrawState.Stop)
            {
                canvas.Children.Remove(charact);
                var r = Rect.Normalize(startX, startY, x, y, driver.IsShiftKeyPressed);
                // With GridStep 10, an 8 by 30 box is treated as a click and no ellipse is
                // created.
                if (r.Width < driver.editor.GridStep || r.Height < driver.editor.GridStep)
                {
                    MarkShapeUnderCursor(x, y);
                    return;
                }
                driver.editor.DrawEllipse(r.X, r.Y, r.Width, r.Height, true);
            }
        }
    }
}
