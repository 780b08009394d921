using System.Collections.Generic;
using System.Linq;
using Drawio.Media;
using Newtonsoft.Json;

namespace Drawio
{
    /// <summary>
    /// A document of pages. Derived documents add their own data.
    /// </summary>
    public class Drawing
    {
        public Drawing()
        {
        }

        public Drawing(int gridStep)
        {
            GridStep = gridStep;
        }

        public string Name { get; set; }
        public int GridStep { get; set; } = 10;
        public List<Page> Pages { get; set; } = new List<Page>();

        /// <summary>
        /// Outlines of the jump marks, relative to a jump's X/Y. A loaded list replaces the
        /// default one instead of being appended to it.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<_Point> JumpSrcPonts { get; set; } = new List<_Point>
        {
            new _Point(0, 0), new _Point(14, 0), new _Point(20, 8), new _Point(14, 16), new _Point(0, 16)
        };

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<_Point> JumpDstPonts { get; set; } = new List<_Point>
        {
            new _Point(0, 0), new _Point(20, 0), new _Point(20, 16), new _Point(0, 16), new _Point(6, 8)
        };

        public double JumpWidth { get; set; } = 20;
        public double JumpHeight { get; set; } = 16;

        /// <summary>
        /// Measures text for the shapes; set by the view that shows the drawing.
        /// </summary>
        [JsonIgnore] public TextMeter TextMeter { get; set; }

        /// <summary>
        /// The distinct fills used on all pages.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Fill> Fills => AllShapes.Where(s => s.Fill != null).Select(s => s.Fill)
            .GroupBy(f => f.Color).Select(g => g.First()).ToList();

        /// <summary>
        /// The distinct pens used on all pages.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Pen> Pens => AllShapes.Where(s => s.Pen != null).Select(s => s.Pen)
            .GroupBy(p => (p.Color, p.Thickness, p.LineType)).Select(g => g.First()).ToList();

        [JsonIgnore] public IEnumerable<Shape> AllShapes => Pages.SelectMany(p => p.Shapes);

        public Font GetFont(string family, double size, Color foreground, Color background, FontStyles style, FontWeight weight)
            => new Font(family, size, foreground, background, style, weight);

        /// <summary>
        /// Forgets the copies recorded in Shape.Clone by the last deep copy.
        /// </summary>
        public void ClearFromClone()
        {
            foreach (var s in AllShapes)
                s.Clone = null;
        }

        /// <summary>
        /// Sets the back links (page to drawing, shape to page) after loading.
        /// </summary>
        public void RestoreLinks()
        {
            foreach (var p in Pages)
            {
                p.Drawing = this;
                p.RestoreOwners();
            }
        }
    }
}
