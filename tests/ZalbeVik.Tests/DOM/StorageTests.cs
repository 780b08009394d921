/*
 * Tests the project file storage. It saves a full project built from the shipped ZV-100 templates
 * and opens it again, checks file locking between storages, refuses a macro template file as a
 * project, and maps file extensions to file types. MakeProject builds one Document that touches
 * most shape and data kinds, and SaveAndOpen writes it through one JsonStorage and reads it back
 * through a second. The round-trip test compares values and, above all, object identity: the
 * reopened shapes must point at the very tag, link and type objects of the reopened chain and
 * templates. Each test instance works in its own temp folder, created by the constructor and
 * deleted by Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Drawio;
using Drawio.Shapes;
using Drawio.Stencils;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using IxmeDex.Files;
using Xunit;
using ZalbeVik.Module.Platforms;

namespace ZalbeVik.Tests.DOM
{
    public class StorageTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "zv-storage-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        private string PathOf(string name) => Path.Combine(this.folder, name);

        /// <summary>
        /// A project of the shipped ZV-100 1.0 templates: a Task and two AND blocks with constants
        /// and a link on page 1, a jump from page 1 to page 2, a book with one stencil and one macro
        /// template.
        /// </summary>
        private static Document MakeProject()
        {
            string manifest = ManifestDataTests.ShippedManifestFolder();
            var cfg = ManifestDataTests.ReadManifest(manifest)[0];
            var templ = new TemplDatabaseService();
            JsonStorage.LoadRepository(templ, manifest, cfg, DiademPlatformInfo.PathDelim);
            var db = new DatabaseService(cfg, templ.TemplData);
            var chain = db.Data.MainChain;
            // The Task type is found by its number and the AND type by its label; List.Find
            // returns null when the shipped template has no match, and the code below would then
            // fail.
            TemplTagType task = db.Data.Template.TemplTagTypes.Find(a => a.Num == 111);
            TemplTagType and = db.Data.Template.TemplTagTypes.Find(a => a.Label == "AND");

            var doc = new Document(10, db.Data, chain) { Author = "author", Comment = "comment" };
            var page1 = new Page(doc, 800, 600, "Page 1");
            var page2 = new Page(doc, 400, 300, "Page 2");
            doc.Pages.Add(page1);
            doc.Pages.Add(page2);

            // Adds a tag to the main chain whose ID and Order both equal id, plus a constant for
            // the type's first template constant set to taskNumber as a byte. Every block here
            // gets "1", so the round-trip test expects three "1" values.
            GenericTag Tag(TemplTagType type, ushort id, string taskNumber)
            {
                var tag = new GenericTag { ID = id, UnitType = type, Order = id };
                chain.Tags.Add(tag);
                chain.Constants.Add(new Constant { ID = id, Tag = tag, TemplProperty = type.TemplConstants[0], Value = new ConstantValue(taskNumber, ConstantTypes.Byte) });
                return tag;
            }

            var taskTag = Tag(task, 1, "1");
            var and1 = Tag(and, 2, "1");
            var and2 = Tag(and, 3, "1");
            // Links output 0 of the first AND to input 0 of the second; PrepFlags 1 and
            // QualityMask 3 must come back unchanged after reopening.
            var link = new Association { ID = 1, Source = and1, SrcOut = and.TemplOutputs[0], Destination = and2, DstIn = and.TemplInputs[0], PrepFlags = 1, QualityMask = 3 };
            chain.Associations.Add(link);

            // Places a 60 by 40 rectangle at height 100 on page 1 and binds it to the tag. The
            // blocks are made in tag order, so the round-trip test can pair the page's rectangles
            // with chain.Tags by position.
            RectShape Block(GenericTag tag, double x)
            {
                var block = new RectShape(x, 100, 60, 40) { Data = tag };
                page1.Add(block);
                return block;
            }

            Block(taskTag, 10);
            var b1 = Block(and1, 100);
            var b2 = Block(and2, 250);
            // Each jack is made a child of its block and is also added to the page. The connection
            // shape joins the two jacks and carries the chain link, which the reopened ConnShape
            // must still hold as the same object.
            var outJack = new JackShape(JackSide.Right, 160, 120, 10) { Data = new ConnectionPoint(and1, and.TemplOutputs[0]) };
            var inJack = new JackShape(JackSide.Left, 240, 120, 10) { Data = new ConnectionPoint(and2, and.TemplInputs[0]) };
            b1.AddChild(outJack);
            b2.AddChild(inJack);
            page1.Add(outJack);
            page1.Add(inJack);
            page1.Add(new ConnShape(outJack, inJack) { Data = link });

            // Source and target are linked both ways before they go on different pages, so saving
            // must keep a reference that crosses pages.
            var source = new JumpSrcShape { X = 400, Y = 120, Caption = "AND 2 OUT", Data = new ConnectionPoint(and1, and.TemplOutputs[0]) };
            page1.Add(source);
            var target = new JumpDstShape { X = 20, Y = 20, SrcJump = source };
            source.DestJumps.Add(target);
            page2.Add(target);

            // Plain drawing on page 2: text, a closed line, a group and a table.
            page2.Add(new TextShape(10, 200, "note", new global::Drawio.Media.Font()));
            page2.Add(new LineShape(new[] { new _Point(0, 0), new _Point(30, 10), new _Point(0, 20) }, true));
            // The ellipses go on the page first and only then into the group, so after reopening
            // the group's items must be the same instances as the page's ellipses.
            var e1 = new ElliShape(100, 100, 20, 20);
            var e2 = new ElliShape(140, 100, 20, 20);
            page2.Add(e1);
            page2.Add(e2);
            page2.Add(new GroupShape(new Shape[] { e1, e2 }) { Angle = 30 });
            var table = new GridShape { X = 200, Y = 200 };
            // Resize(2, 1) gives Cells.GetLength(0) of 2 and GetLength(1) of 1. The cell text is
            // placed at [1, 0] and also added to the page, so after reopening the grid content and
            // the page's last TextShape must be one object.
            table.Resize(2, 1);
            var cell = new TextShape(0, 0, "cell", new global::Drawio.Media.Font());
            table.SetContent(1, 0, cell);
            page2.Add(table);
            page2.Add(cell);

            // The book wraps its own Document over the same data and chain. Its only stencil holds
            // one rectangle carrying a PackedTag of the first AND block, which reopens with label
            // AND and order 2.
            var book = new MacroBook(new Document(10, db.Data, chain) { Name = "Book 1" });
            var packed = new RectShape(0, 0, 60, 40) { Data = new PackedTag(and1, chain) };
            book.AddStencil(new MacroStencil(book, "Stencil 1", new PageFragment(new Shape[] { packed })));
            doc.Library.books.Add(book);

            // The macro type joins the template list and its chain joins MacroGroups before the
            // macro document is made, so both are saved with the project data.
            var macroType = db.BuildMacroTemplate();
            db.Data.Template.TemplTagTypes.Add(macroType);
            var macroChain = DatabaseService.CreateLogicChain();
            db.Data.MacroGroups.Add(macroChain);
            var macro = doc.NewMacroDocument(doc.FullName, macroType, macroChain);
            macro.Pages.Add(new Page(macro, 800, 600, "Page 1"));
            macro.LockPassword = "AB-CD";
            // The macro document is added after CreateMacroTemplDocuments; the round-trip test
            // expects exactly one macro document back.
            doc.CreateMacroTemplDocuments();
            doc.MacroTemplDocuments.Add(macro);
            return doc;
        }

        private Document SaveAndOpen(Document doc, string name)
        {
            string file = this.PathOf(name);
            // Each storage is disposed before the next one opens the same file, because an open
            // storage holds its file, as the locking test shows.
            using (var storage = JsonStorage.CreateNew(file, null, TypeStoragePresentation.GetStoragePresentation(file)))
            {
                // UpdateVersion runs before the first save, and the round-trip test expects
                // VersionId 1 from it.
                doc.UpdateVersion();
                storage.Save(doc);
            }

            using (var storage = JsonStorage.CreateExisting(file, null, TypeStoragePresentation.GetStoragePresentation(file)))
            {
                // Open returns null for a file that holds no project, as
                // MacroTemplateFile_IsNotOpenedAsProject shows.
                return storage.Open();
            }
        }

        [Fact]
        public void SaveThenOpen_GivesTheSameDocument()
        {
            var doc = MakeProject();

            var back = this.SaveAndOpen(doc, "project.dlgx");

            Assert.Equal(doc.UniqueId, back.UniqueId);
            // The identifier must be a real one; an empty GUID would make the equality above
            // meaningless.
            Assert.NotEqual(Guid.Empty, back.UniqueId);
            Assert.Equal(1u, back.VersionId);
            Assert.Equal(("author", "comment", 10), (back.Author, back.Comment, back.GridStep));
            // FullName is the path the document was opened from.
            Assert.Equal(this.PathOf("project.dlgx"), back.FullName);
            Assert.Equal(("ZV-100", 0x10000u), (back.Data.DeviceInfo.DeviceType, back.Data.DeviceInfo.Version));
            Assert.Same(back.Chain, back.Data.MainChain);

            // Pages and shapes, in order, with their geometry.
            Assert.Equal(doc.Pages.Select(p => (p.Name, p.Width, p.Height, p.Shapes.Count)), back.Pages.Select(p => (p.Name, p.Width, p.Height, p.Shapes.Count)));
            var page1 = back.Pages[0];
            // Compares type and geometry of each page-1 shape pair by pair, in order, so the
            // shapes must keep their order through save and open.
            Assert.Equal(doc.Pages[0].Shapes.Select(s => (s.GetType(), s.X, s.Y, s.Width, s.Height)), page1.Shapes.Select(s => (s.GetType(), s.X, s.Y, s.Width, s.Height)));
            Assert.All(back.Pages, p => Assert.Same(back, p.Drawing));
            // The jump source points are compared by coordinates only.
            Assert.Equal(doc.JumpSrcPonts.Select(p => (p.x, p.y)), back.JumpSrcPonts.Select(p => (p.x, p.y)));
            Assert.All(page1.Shapes, s => Assert.Same(page1, s.Owner));

            // Blocks and links: the shapes hold the very objects of the chain.
            Assert.Equal(3, back.Chain.Tags.Count);
            var blocks = page1.Shapes.OfType<RectShape>().ToList();
            // The rectangles were made in tag order, so their Data must equal the chain's tags
            // element by element.
            Assert.Equal(back.Chain.Tags, blocks.Select(b => (GenericTag)b.Data));
            // Tag index 1 is the first AND block; its type must be the instance held in the
            // reopened templates, not a separate copy.
            Assert.Same(back.Data.Template.TemplTagTypes.Find(a => a.Label == "AND"), back.Chain.Tags[1].UnitType);
            Assert.Equal(new[] { "1", "1", "1" }, back.Chain.Constants.Select(c => c.Value.StringValue));
            Assert.All(back.Chain.Constants, c => Assert.Contains(c.Tag, back.Chain.Tags));
            var link = back.Chain.Associations.Single();
            Assert.Equal((1, 3), ((int)link.PrepFlags, (int)link.QualityMask));
            Assert.Same(back.Chain.Tags[1], link.Source);
            Assert.Same(back.Chain.Tags[2], link.Destination);
            Assert.Same(back.Chain.Tags[1].UnitType.TemplOutputs[0], link.SrcOut);
            var conn = page1.Shapes.OfType<ConnShape>().Single();
            Assert.Same(link, conn.Data);
            // blocks[0] is the Task, so blocks[1] and blocks[2] are the two AND blocks whose jacks
            // the link joins.
            Assert.Same(blocks[1], conn.srcJack.Parent);
            Assert.Same(blocks[2], conn.dstJack.Parent);
            Assert.Contains(conn, conn.srcJack.conns);
            // Assert.Equal, not Same: the jack's connection point is compared by value with one
            // built from the reopened tag and input.
            Assert.Equal(new ConnectionPoint(back.Chain.Tags[2], link.DstIn), conn.dstJack.Data);

            // The jump arrives on page 2 from the source on page 1.
            var target = back.Pages[1].Shapes.OfType<JumpDstShape>().Single();
            // The target must refer to the reopened source on page 1, so the cross-page reference
            // is rebuilt on open.
            Assert.Same(page1.Shapes.OfType<JumpSrcShape>().Single(), target.SrcJump);
            Assert.Contains(target, target.SrcJump.DestJumps);

            // The plain shapes of page 2.
            var shapes2 = back.Pages[1].Shapes;
            // The first TextShape is the note; the cell text was added to the page later, so it is
            // the Last one.
            Assert.Equal("note", shapes2.OfType<TextShape>().First().text);
            var line = shapes2.OfType<LineShape>().Single();
            Assert.True(line.closed);
            Assert.Equal(new[] { (0.0, 0.0), (30.0, 10.0), (0.0, 20.0) }, line.points.Select(p => (p.x, p.y)));
            var group = shapes2.OfType<GroupShape>().Single();
            Assert.Equal(30, group.Angle);
            // The group's items must equal the page's ellipses in order, which with the identity
            // check that follows ties the group to those same shapes.
            Assert.Equal(shapes2.OfType<ElliShape>(), group.items);
            Assert.All(group.items, i => Assert.Same(group, i.Group));
            var grid = shapes2.OfType<GridShape>().Single();
            Assert.Equal((2, 1), (grid.Cells.GetLength(0), grid.Cells.GetLength(1)));
            Assert.Same(shapes2.OfType<TextShape>().Last(), grid.Cells[1, 0].Content);
            // The cell content also points back at its grid.
            Assert.Same(grid, ((Shape)grid.Cells[1, 0].Content).Grid);

            // The library book and its stencil with the packed block.
            var book = Assert.IsType<MacroBook>(back.Library.books.Single());
            Assert.Equal("Book 1", book.Title);
            var stencil = Assert.IsType<MacroStencil>(book.stencils.Single());
            Assert.Equal("Stencil 1", stencil.Title);
            Assert.Same(book, stencil.Book);
            var packed = Assert.IsType<PackedTag>(stencil.Selected.Single().Data);
            // Order 2 is the order of the first AND block when the PackedTag was made.
            Assert.Equal(("AND", 2), (packed.Label, (int)packed.Order));
            Assert.Same(back.Chain.Tags[1].UnitType, packed.UnitType);

            // The macro template shares the project's data and library.
            var macro = back.MacroTemplDocuments.Single();
            Assert.Same(back.Data, macro.Data);
            Assert.Same(back.Library, macro.Library);
            Assert.Equal("AB-CD", macro.LockPassword);
            // The macro's chain must be the very chain reopened in MacroGroups, not a second copy.
            Assert.Same(back.Data.MacroGroups.Single(), macro.Chain);
            Assert.Contains(macro.Chain.MacroTagType, back.Data.Template.TemplTagTypes);
            // 103 is the number BuildMacroTemplate gave the macro type, as
            // MacroTemplate_GetsFreeNumberLabelAndJacks also expects.
            Assert.Equal(103, ((TemplMacroTagType)macro.Chain.MacroTagType).Num);
            Assert.Equal("Page 1", macro.Pages.Single().Name);

            // The templates come back whole, the macro type with them.
            Assert.Equal(doc.Data.Template.TemplTagTypes.Select(t => t.Label), back.Data.Template.TemplTagTypes.Select(t => t.Label));
            // Defaults are compared by count only.
            Assert.Equal(doc.Data.Template.Defaults.Count, back.Data.Template.Defaults.Count);
        }

        [Fact]
        public void OpenStorage_HoldsItsFile_AndAnotherStorageCannotSaveIt()
        {
            string file = this.PathOf("held.dlgx");
            var doc = MakeProject();
            // Declared with using var, first stays open until the method ends, so it holds the
            // file for every step below.
            using var first = JsonStorage.CreateNew(file, null, TypeStoragePresentation.GetStoragePresentation(file));
            first.Save(doc);

            // Another program cannot open the file for writing while the storage holds it.
            Assert.ThrowsAny<IOException>(() => new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());

            // A second storage of this program reads it, but holds nothing and may not save.
            using var second = JsonStorage.CreateExisting(file, null, TypeStoragePresentation.GetStoragePresentation(file));
            // The second storage can read while first holds the file, but its Save throws
            // StorageFileNotLockedExeption because it holds no lock.
            Assert.Equal("author", second.Open().Author);
            Assert.Throws<StorageFileNotLockedExeption>(() => second.Save(doc));

            // Save as writes a copy and leaves the first storage holding its own file.
            string copy = this.PathOf("copy.dlgx");
            // SaveAs writes copy.dlgx; the Save right after it still works, showing that first
            // still holds held.dlgx.
            first.SaveAs(doc, copy);
            first.Save(doc);
            using (var third = JsonStorage.CreateExisting(copy, null, TypeStoragePresentation.GetStoragePresentation(copy)))
                Assert.Equal(2, third.Open().Pages.Count);

            // After Close the storage holds nothing, so Save throws the same exception as the
            // second storage did.
            first.Close();
            Assert.Throws<StorageFileNotLockedExeption>(() => first.Save(doc));
        }

        [Fact]
        public void MacroTemplateFile_IsNotOpenedAsProject()
        {
            var macro = MakeProject().MacroTemplDocuments.Single();
            // The macro extension makes GetStoragePresentation pick the macro form for saving.
            string file = this.PathOf("Macro1" + TypeStoragePresentation.DIADEM_MACRO_EXTENSION);
            using (var storage = JsonStorage.CreateNew(file, null, TypeStoragePresentation.GetStoragePresentation(file)))
                storage.Save(macro);

            // Module.FileOpen refuses the file by its type.
            Assert.Equal(ProjectFilesType.MacroTemplFile, TypeStoragePresentation.GetFileType(file));

            // Renamed to a project file, the storage still sees what it holds and opens nothing,
            // holding no lock afterwards.
            string renamed = Path.ChangeExtension(file, TypeStoragePresentation.DIADEM_EXTENSION);
            File.Move(file, renamed);
            Assert.Equal(ProjectFilesType.ProjectFile, TypeStoragePresentation.GetFileType(renamed));
            var project = JsonStorage.CreateExisting(renamed, null, TypeStoragePresentation.GetStoragePresentation(renamed));
            // Open returns null because the file holds a macro template, although its extension
            // says project.
            Assert.Null(project.Open());
            Assert.False(project.IsLocked);
            // A FileStream with FileShare.None would throw if the refused open had left the file
            // held; this succeeds.
            new FileStream(renamed, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Theory]
        [InlineData("a.dlgx", ProjectFilesType.ProjectFile)]
        [InlineData("a.v12.DLGB", ProjectFilesType.ProjectFile)]
        [InlineData("a.dlgm", ProjectFilesType.MacroTemplFile)]
        [InlineData("a.txt", ProjectFilesType.Unknown)]
        public void FileType_FollowsTheExtension(string name, ProjectFilesType type)
        {
            Assert.Equal(type, TypeStoragePresentation.GetFileType(name));
            // Known types get a storage presentation and Unknown gets null; the a.v12.DLGB case
            // shows that only the last extension counts and that upper-case DLGB is still a
            // project file.
            Assert.Equal(type == ProjectFilesType.Unknown, TypeStoragePresentation.GetStoragePresentation(name) == null);
        }

        [Fact]
        public void MissingFile_IsReported()
        {
            string file = this.PathOf("none.dlgx");
            // The missing file is reported by CreateExisting itself, before any Open.
            Assert.Throws<StorageFileNotExistsException>(() => JsonStorage.CreateExisting(file, null, TypeStoragePresentation.GetStoragePresentation(file)));
        }

        public void Dispose()
        {
            // Recursive, because the tests leave saved files in the folder.
            Directory.Delete(this.folder, true);
        }
    }
}
