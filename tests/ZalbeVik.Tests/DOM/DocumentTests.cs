/*
 * Tests two Document operations on small hand-built documents. The first rebinds jump links after
 * pages are copied one fragment at a time. The second creates a macro document from a project
 * document. Each test gives a Document a DataRepository and its main LogicChain, then checks
 * object identity with Assert.Same, because what matters is which instances end up shared or
 * linked.
 */
using System.Linq;
using Drawio;
using Drawio.Shapes;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using Xunit;

namespace ZalbeVik.Tests.DOM
{
    public class DocumentTests
    {
        [Fact]
        public void CopyPageByPage_ThenBindJumps_JoinsTheCopiesAcrossPages()
        {
            var data = new DataRepository { Template = new TemplDataRepository(), MainChain = new LogicChain() };
            var doc = new Document(10, data, data.MainChain);
            var page1 = new Page(doc, 400, 300, "Page 1");
            var page2 = new Page(doc, 400, 300, "Page 2");
            doc.Pages.Add(page1);
            doc.Pages.Add(page2);
            var source = new JumpSrcShape { X = 10, Y = 10 };
            var target = new JumpDstShape { X = 10, Y = 10, SrcJump = source };
            source.DestJumps.Add(target);
            page1.Add(source);
            page2.Add(target);

            // As Editor.FullCopy does: one fragment per page, so the target's copy still names
            // the original source.
            var copy1 = new PageFragment(page1.Shapes.ToList(), true, true);
            var copy2 = new PageFragment(page2.Shapes.ToList(), true, true);
            var sourceCopy = (JumpSrcShape)copy1.deepList.Single();
            var targetCopy = (JumpDstShape)copy2.deepList.Single();
            // Before rebinding, the copied target still points at the original source, because its
            // own fragment held no copy of that source.
            Assert.Same(source, targetCopy.SrcJump);

            // Rebinding pairs the copies with each other only; the last two asserts show that the
            // original source and target keep their own link.
            doc.BindJumpsAfterCopyDocument();

            Assert.Same(sourceCopy, targetCopy.SrcJump);
            Assert.Equal(new[] { targetCopy }, sourceCopy.DestJumps);
            Assert.Same(source, target.SrcJump);
            Assert.Equal(new[] { target }, source.DestJumps);
        }

        [Fact]
        public void NewMacroDocument_SharesProjectDataAndLibrary_AndBindsTheChainToItsType()
        {
            var data = new DataRepository { Template = new TemplDataRepository(), MainChain = new LogicChain() };
            var doc = new Document(8, data, data.MainChain);
            var type = new TemplMacroTagType { Num = 103, Label = "Macro1" };
            var chain = new LogicChain();

            // The macro document takes the grid step of 8, the data and the library from doc, but
            // it is not added to doc.MacroTemplDocuments, as the last assert checks.
            var macro = doc.NewMacroDocument("project.dlgx", type, chain);

            Assert.Same(type, chain.MacroTagType);
            Assert.Same(chain, macro.Chain);
            Assert.Same(data, macro.Data);
            Assert.Same(doc.Library, macro.Library);
            Assert.Equal(8, macro.GridStep);
            Assert.Empty(doc.MacroTemplDocuments);
        }
    }
}
