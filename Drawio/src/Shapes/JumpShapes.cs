using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Drawio.Shapes
{
    /// <summary>
    /// Base of the jump marks; their outline is the drawing's JumpSrcPonts / JumpDstPonts moved
    /// to X/Y. Childs[0] is the label.
    /// </summary>
    public abstract class JumpShape : Shape
    {
        [JsonIgnore] public TextShape Label => Childs != null && Childs.Count > 0 ? Childs[0] as TextShape : null;

        protected abstract List<_Point> Points { get; }

        protected override IEnumerable<_Point> Outline()
        {
            var pts = Points;
            if (pts == null || pts.Count == 0)
                return base.Outline();
            return pts.Select(p => new _Point(X + p.x, Y + p.y));
        }
    }

    /// <summary>
    /// Source of a jump: the link leaves the page here and arrives at every JumpDstShape that
    /// names it.
    /// </summary>
    public class JumpSrcShape : JumpShape
    {
        public string Caption { get; set; }

        public List<JumpDstShape> DestJumps { get; set; } = new List<JumpDstShape>();

        protected override List<_Point> Points => Owner?.Drawing?.JumpSrcPonts;

        /// <summary>
        /// The label lists where the jump arrives (the signs of its destinations), or the
        /// caption while it has none.
        /// </summary>
        public void UpdateDestSigns()
        {
            var label = Label;
            if (label == null)
                return;
            var signs = (DestJumps ?? new List<JumpDstShape>()).Where(d => d.Signs != null).SelectMany(d => d.Signs).Distinct().ToList();
            label.text = signs.Count > 0 ? string.Join(Environment.NewLine, signs) : Caption ?? string.Empty;
        }

        public override Shape CopyShape()
        {
            var c = (JumpSrcShape)base.CopyShape();
            c.DestJumps = new List<JumpDstShape>();
            return c;
        }

        public override void CopyLinks(Shape copy, Func<Shape, Shape> map)
        {
            base.CopyLinks(copy, map);
            ((JumpSrcShape)copy).DestJumps = (DestJumps ?? new List<JumpDstShape>()).Select(map).OfType<JumpDstShape>().ToList();
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }

    /// <summary>
    /// Destination of a jump; Signs are the texts of the inputs it feeds.
    /// </summary>
    public class JumpDstShape : JumpShape
    {
        public JumpSrcShape SrcJump { get; set; }

        public List<string> Signs { get; set; } = new List<string>();

        [JsonIgnore] public List<string> Captions => Signs;

        public void AddSign(string sign)
        {
            Signs ??= new List<string>();
            Signs.Add(sign);
        }

        protected override List<_Point> Points => Owner?.Drawing?.JumpDstPonts;

        public override Shape CopyShape()
        {
            var c = (JumpDstShape)base.CopyShape();
            c.Signs = Signs == null ? new List<string>() : new List<string>(Signs);
            return c;
        }

        /// <summary>
        /// The copy arrives from the copy of the source when that was copied too, else from the
        /// same source.
        /// </summary>
        public override void CopyLinks(Shape copy, Func<Shape, Shape> map)
        {
            base.CopyLinks(copy, map);
            var c = (JumpDstShape)copy;
            c.SrcJump = SrcJump == null ? null : (map(SrcJump) as JumpSrcShape ?? SrcJump);
        }

        public override void Apply(IShapeVisitor visitor, params object[] list) => visitor.Visit(this, list);
        public override object CreateUIElement(IElementFactory factory) => factory.CreateUIElement(this);
    }
}
