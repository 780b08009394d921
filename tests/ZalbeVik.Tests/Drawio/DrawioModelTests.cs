/*
 * Tests for the Drawio shape model without the editor: page bounds, hit tests, moves, resizes,
 * copies, z-order and ungrouping. Most tests build shapes and pages by hand and check the
 * resulting geometry to six decimal places. The Block helper gives a connectable block: a 40 by 40
 * rectangle with one jack on each side, all added to the page. Jack finds one of those jacks
 * again, including on copies.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Headless.XUnit;
using Drawio;
using Drawio.Shapes;
using Xunit;

namespace ZalbeVik.Tests.Drawio
{
    public class DrawioModelTests
    {
        /// <summary>
        /// Compares each edge of the rectangle to six decimal places, so sines and cosines from
        /// rotation do not break exact equality.
        /// </summary>
        private static void AssertRect(double x, double y, double w, double h, Rect r)
        {
            Assert.Equal(x, r.X, 6);
            Assert.Equal(y, r.Y, 6);
            Assert.Equal(w, r.Width, 6);
            Assert.Equal(h, r.Height, 6);
        }

        /// <summary>
        /// A block with an input jack on its left side and an output jack on its right side.
        /// </summary>
        private static RectShape Block(Page page, double x, double y, object data)
        {
            // The jacks are 10 wide and centred vertically: for x = 100, y = 100 the left jack
            // sits at (90, 120) and the right one at (140, 120), both outside the block's frame.
            var b = new RectShape(x, y, 40, 40) { Data = data };
            page.Add(b);
            var input = new JackShape(JackSide.Left, x - 10, y + 20, 10) { Data = data + ".in" };
            var output = new JackShape(JackSide.Right, x + 40, y + 20, 10) { Data = data + ".out" };
            b.AddChild(input);
            b.AddChild(output);
            page.Add(input);
            page.Add(output);
            return b;
        }

        /// <summary>
        /// Takes the first jack child on that side; First throws if the shape has none.
        /// </summary>
        private static JackShape Jack(Shape block, JackSide side) => block.Childs.OfType<JackShape>().First(j => j.side == side);

        [Fact]
        public void PageBound_FollowsOwnAndNestedGroupRotation()
        {
            // Bound stays in the shape's own frame, while PageBound is the box of the outline
            // turned about the pin (50, 25): 50 wide, 100 tall, centred on the pin, so it starts
            // at (25, -25).
            var rect = new RectShape(0, 0, 100, 50) { Angle = 90 };
            AssertRect(0, 0, 100, 50, rect.Bound);
            AssertRect(25, -25, 50, 100, rect.PageBound);

            // An unrotated shape in a group turned by 90 degrees about the group's middle.
            var a = new RectShape(0, 0, 20, 20);
            // a and b span x 0..100 and y 0..50, so the group's pin is (50, 25); turning 90
            // degrees moves a's centre (10, 10) to (65, -15), giving the page box 55, -25, 20, 20.
            var b = new RectShape(80, 30, 20, 20);
            var inner = new GroupShape(new Shape[] { a, b });
            AssertRect(0, 0, 100, 50, inner.Bound);
            inner.Angle = 90;
            AssertRect(55, -25, 20, 20, a.PageBound);

            // The outer group turns everything once more: 180 degrees in all for a.
            var outer = new GroupShape(new Shape[] { inner, new RectShape(200, 200, 10, 10) });
            // The outer bound joins inner's turned box (25, -25 to 75, 75) with the rectangle
            // reaching to (210, 210): 185 by 235.
            AssertRect(25, -25, 185, 235, outer.Bound);
            outer.Angle = 90;
            var p = a.ToPage(new _Point(0, 0));
            // The expected page point applies inner's turn first, then the outer one, each about
            // its own pin.
            var expected = Shape.RotatePoint(Shape.RotatePoint(new _Point(0, 0), inner.Pin, 90), outer.Pin, 90);
            Assert.Equal(expected.x, p.x, 6);
            Assert.Equal(expected.y, p.y, 6);
            // After 180 degrees in all, a's local origin becomes the bottom-right corner of its
            // page box, so the box lies 20 up and to the left of p.
            AssertRect(p.x - 20, p.y - 20, 20, 20, a.PageBound);
        }

        [Theory]
        [InlineData(50, 25, true)]    // the pin
        [InlineData(5, 5, false)]     // a corner of the unrotated frame, outside the turned one
        [InlineData(50, -20, true)]   // above the frame, inside the turned one
        [InlineData(50, 80, false)]
        public void HitTest_UsesTheRotatedOutline(double x, double y, bool hit)
        {
            // Turned 90 degrees about (50, 25), the outline covers x 25..75 and y -25..75; (5, 5)
            // fails on x and (50, 80) fails on y.
            var rect = new RectShape(0, 0, 100, 50) { Angle = 90 };
            Assert.Equal(hit, rect.HitTest(x, y, 0));
        }

        [Fact]
        public void HitTest_PageGivesTopmostRootAndSkipsEllipseCorners()
        {
            var page = new Page(new global::Drawio.Drawing(), 500, 500, "p");
            var under = new RectShape(0, 0, 100, 100);
            var elli = new ElliShape(0, 0, 100, 100);
            page.Add(under);
            page.Add(elli);
            var group = new GroupShape(new Shape[] { elli });
            page.Add(group);
            // The point lies in the ellipse, but the hit gives the group that holds it, the root
            // added last, not the member.
            Assert.Same(group, page.HitTest(50, 50));
            // (2, 2) lies in the ellipse's bounding box but outside its curve, so the test falls
            // through to the rectangle below.
            Assert.Same(under, page.HitTest(2, 2, 0));
            Assert.Null(page.HitTest(300, 300));
        }

        [Fact]
        public void MoveShapes_MovesGroupMembersAndJacks_AndReroutesOpenConnectors()
        {
            var page = new Page(new global::Drawio.Drawing(), 1000, 1000, "p");
            var a = Block(page, 100, 100, "A");
            var b = Block(page, 300, 100, "B");
            var conn = new ConnShape(Jack(a, JackSide.Right), Jack(b, JackSide.Left));
            page.Add(conn);
            var group = new GroupShape(new Shape[] { a });
            page.Add(group);

            // Only the group is passed in; a, its jacks and the connector follow, while b stays at
            // y = 100.
            var changed = Shape.MoveShapes(new[] { group }, 10, 50);

            Assert.Equal(110, a.X);
            Assert.Equal(150, a.Y);
            Assert.Equal(150, group.Y);
            Assert.Equal(170, Jack(a, JackSide.Right).Y);
            Assert.Equal(100, b.Y);
            Assert.Contains(conn, changed);
            // The connector is returned as changed although it was not passed in: its first point
            // is the moved right jack's outer edge, x 150 + 10 = 160, at y 120 + 50 = 170.
            Assert.True(conn.points[0].Eq(new _Point(160, 170)));
            Assert.True(conn.points[^1].Eq(new _Point(290, 120)));
        }

        [Fact]
        public void Resize_OfRotatedShape_KeepsOppositeCornerOnThePage()
        {
            // The frame starts at (0, 0), so ToPage of the local origin is the top-left corner on
            // the page before the resize.
            var rect = new RectShape(0, 0, 100, 50) { Angle = 30 };
            var fixedCorner = rect.ToPage(new _Point(0, 0));
            // Handle 4 grows the frame by (20, 10) to 120 by 60; X and Y may shift so that the old
            // top-left corner stays put on the page although the pin moves.
            rect.Resize(4, 20, 10);
            Assert.Equal(120, rect.Width, 6);
            Assert.Equal(60, rect.Height, 6);
            var after = rect.ToPage(new _Point(rect.X, rect.Y));
            Assert.Equal(fixedCorner.x, after.x, 6);
            Assert.Equal(fixedCorner.y, after.y, 6);
        }

        [Fact]
        public void Resize_OfGroup_ScalesNestedMembersAndReroutesTheirConnectors()
        {
            var page = new Page(new global::Drawio.Drawing(), 1000, 1000, "p");
            var a = Block(page, 100, 100, "A");
            var b = Block(page, 300, 100, "B");
            var conn = new ConnShape(Jack(a, JackSide.Right), Jack(b, JackSide.Left));
            var small = new RectShape(100, 180, 20, 20);
            var inner = new GroupShape(new Shape[] { small });
            var group = new GroupShape(new Shape[] { a, inner });
            // The group spans a (y 100..140) and small (y 180..200); a's jacks are a's children,
            // not group members, and lie outside this bound.
            AssertRect(100, 100, 40, 100, group.Bound);

            // The bottom-right handle doubles the group.
            var changed = group.Resize(4, 40, 100);

            AssertRect(100, 100, 80, 200, group.Bound);
            // Growing 40 by 100 to 80 by 200 scales by 2 on both axes from the fixed corner (100,
            // 100): small's y 180 becomes 100 + 80 * 2 = 260.
            AssertRect(100, 100, 80, 80, a.Bound);
            AssertRect(100, 260, 40, 40, small.Bound);
            AssertRect(100, 260, 40, 40, inner.Bound);
            // The right jack follows a's new right edge (180) and middle (100 + 40 = 140), but
            // keeps its width of 10, so the connector starts at 190.
            Assert.Equal(180, Jack(a, JackSide.Right).X);
            Assert.Equal(140, Jack(a, JackSide.Right).Y);
            Assert.Contains(conn, changed);
            Assert.True(conn.points[0].Eq(new _Point(190, 140)));
            Assert.True(conn.points[^1].Eq(new _Point(290, 120)));
        }

        [Fact]
        public void Fragment_CopyAndPull_GiveFreshShapesKeepingDataAndConnections()
        {
            var page = new Page(new global::Drawio.Drawing(), 1000, 1000, "p");
            var a = Block(page, 100, 100, "A");
            var b = Block(page, 300, 100, "B");
            var c = Block(page, 500, 100, "C");
            var ab = new ConnShape(Jack(a, JackSide.Right), Jack(b, JackSide.Left)) { Data = "A-B" };
            var bc = new ConnShape(Jack(b, JackSide.Right), Jack(c, JackSide.Left)) { Data = "B-C" };
            page.Add(ab);
            page.Add(bc);

            // Seven copies are made: a, b, their four jacks and ab.
            var frag = new PageFragment(new Shape[] { a, b, ab, bc }, true, true);

            // bc leads out of the copy, so it is left out; everything else is copied once.
            Assert.Equal(7, frag.deepList.Count);
            Assert.Equal(frag.deepList.Count, frag.pastList.Count);
            Assert.DoesNotContain(frag.deepList, s => page.Shapes.Contains(s));
            Assert.Equal(new object[] { "A", "B", "A-B" }, frag.selList.Select(s => s.Data));
            AssertConnected(frag, a, b);
            Assert.Same(frag.deepList[0], a.Clone);
            // The bound runs from a's left jack (x 90) to b's right jack edge (340 + 10 = 350),
            // hence 260 wide.
            AssertRect(90, 100, 260, 40, frag.Bound);

            // Pull yields another set of fresh shapes with the same data in the same order, not
            // the ones frag already holds.
            var pulled = frag.Pull();
            Assert.Empty(pulled.deepList.Intersect(frag.deepList));
            Assert.Equal(frag.deepList.Select(s => s.Data), pulled.deepList.Select(s => s.Data));
            AssertConnected(pulled, a, b);

            // Pasting on the page: the copies keep their order on top of the page.
            pulled.Move(0, 200);
            // After Move(0, 200) the copied connector starts at 120 + 200 = 320, and AddFragment
            // appends the seven copies as the top of the page's order.
            page.AddFragment(pulled);
            Assert.Equal(pulled.pastList, page.Shapes.Skip(page.Shapes.Count - 7));
            Assert.All(pulled.pastList, s => Assert.Same(page, s.Owner));
            Assert.Equal(320, ((ConnShape)pulled.selList[2]).points[0].y);
        }

        private static void AssertConnected(PageFragment frag, Shape a, Shape b)
        {
            // selList holds the copies of a and b first, then the single copied connector.
            var conn = frag.selList.OfType<ConnShape>().Single();
            var ca = frag.selList[0];
            var cb = frag.selList[1];
            Assert.NotSame(b, cb);
            Assert.NotSame(a, ca);
            // The copied connector must point at the copies' jacks, and each copied jack must list
            // only that connector, so the copy is wired on its own.
            Assert.Same(Jack(ca, JackSide.Right), conn.srcJack);
            Assert.Same(Jack(cb, JackSide.Left), conn.dstJack);
            Assert.Same(ca, conn.srcJack.Parent);
            Assert.Equal(new[] { conn }, conn.srcJack.conns);
            Assert.Equal(new[] { conn }, conn.dstJack.conns);
            Assert.Equal("A.out", conn.srcJack.Data);
        }

        [Fact]
        public void SetOrder_MovesAGroupWithItsMembersAsOneBlock()
        {
            var page = new Page(new global::Drawio.Drawing(), 500, 500, "p");
            var r1 = new RectShape(0, 0, 10, 10);
            var r2 = new RectShape(20, 0, 10, 10);
            var top = new RectShape(40, 0, 10, 10);
            page.Add(r1);
            page.Add(r2);
            page.Add(top);
            var g = new GroupShape(new Shape[] { r1, r2 });
            // Inserted at index 2, the group lands above its members r1 and r2 and below top.
            page.Add(g, 2);

            // r1, r2 and g already fill the bottom of the order, so sending the group back can do
            // nothing.
            Assert.False(page.CanOrder(new[] { g }, ZOrder.SendBack));
            Assert.True(page.SetOrder(new[] { g }, ZOrder.BringToFront));
            // The group and its members move above top as one block, keeping their inner order.
            Assert.Equal(new Shape[] { top, r1, r2, g }, page.Shapes);
            Assert.True(page.SetOrder(new[] { top }, ZOrder.MoveForward));
            // Moving top forward by one steps it over the whole group block, not just g, leaving
            // it at index 3.
            Assert.Equal(new Shape[] { r1, r2, g, top }, page.Shapes);
            Assert.Equal(3, top._index);
        }

        /// <summary>
        /// Jump marks read with an angle are drawn turned about their own pins.
        /// </summary>
        [AvaloniaFact]
        public void TurnedJumpMarks_AreDrawnWhereTheyAre()
        {
            var drawing = new global::Drawio.Drawing(10);
            var page = new Page(drawing, 800, 600, "p");
            drawing.Pages.Add(page);
            // The pins are the frame middles, so the 180 and 90 degree turns keep each mark over
            // its own pin.
            var src = new JumpSrcShape { X = 200, Y = 100, Width = 20, Height = 16, PinX = 10, PinY = 8, Angle = 180 };
            var dst = new JumpDstShape { X = 400, Y = 100, Width = 20, Height = 16, PinX = 10, PinY = 8, Angle = 90 };
            page.Add(src);
            page.Add(dst);
            var box = new Drawbox();
            var window = new Avalonia.Controls.Window { Content = box, Width = 900, Height = 700 };
            window.Show();
            // The editor is set after the window shows; UpdateLayout, RunJobs and
            // ForceRenderTimerTick then drive one layout and render pass headlessly before the hit
            // test.
            box.Editor = new DrawingEditor(drawing, 50);
            window.UpdateLayout();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();

            Assert.Same(src, box.Render.GetShapeFromPoint(src.Pin.x, src.Pin.y));
            Assert.Same(dst, box.Render.GetShapeFromPoint(dst.Pin.x, dst.Pin.y));
        }

        [Fact]
        public void Ungroup_KeepsRotatedMembersWhereTheyAreShown()
        {
            var a = new RectShape(0, 0, 20, 10);
            var inner = new GroupShape(new Shape[] { a, new RectShape(40, 40, 10, 10) }) { Angle = 45 };
            var outer = new GroupShape(new Shape[] { inner, new RectShape(100, 0, 10, 10) }) { Angle = 30 };
            var before = a.PageBound;
            // Ungrouping outer only lifts inner out; a stays inside inner, so outer's 30-degree
            // turn has to be folded into inner for a's page box to stay the same.
            outer.Ungroup();
            Assert.Null(inner.Group);
            Assert.Same(inner, a.Group);
            var after = a.PageBound;
            AssertRect(before.X, before.Y, before.Width, before.Height, after);
        }
    }
}
