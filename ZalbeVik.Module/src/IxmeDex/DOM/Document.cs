namespace IxmeDex.DOM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Drawio;
    using Drawio.Shapes;
    using Drawio.Stencils;
    using IxmeDex.DbAccess;

    /// <summary>
    /// A project document: the drawing (pages and shapes) with the project data behind it (device,
    /// templates, the logic chain), the stencil library and the documents of the macro templates.
    /// A macro-template document shares the data and the library of its project and holds the
    /// chain of its macro type.
    /// </summary>
    public class Document : Drawing
    {
        public Document(int gridStep, DataRepository data, LogicChain chain)
            : base(gridStep)
        {
            this.Data = data ?? throw new ArgumentNullException(nameof(data));
            this.Chain = chain ?? throw new ArgumentNullException(nameof(chain));
            this.Library = new Library();
            this.MacroTemplDocuments = new List<Document>();
        }

        public DataRepository Data { get; private set; }

        /// <summary>
        /// The chain the document draws: the main chain, or the chain of a macro template.
        /// </summary>
        public LogicChain Chain { get; private set; }

        public string Author { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Hash of the password that locks a macro template; empty when it is not locked.
        /// </summary>
        public string LockPassword { get; set; }

        /// <summary>
        /// The file of a project (set when it is created or opened); the macro type's label for a
        /// macro-template document.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Identity of the project; the device reports it for the project it runs. Empty until the
        /// first save.
        /// </summary>
        public Guid UniqueId { get; set; }

        /// <summary>
        /// Number of the saved version; grows by one at each save.
        /// </summary>
        public uint VersionId { get; set; }

        public Library Library { get; private set; }

        public List<Document> MacroTemplDocuments { get; private set; }

        /// <summary>
        /// Marks a new version before a save; a document without an identity gets one.
        /// </summary>
        public void UpdateVersion()
        {
            if (this.UniqueId == Guid.Empty)
            {
                this.UniqueId = Guid.NewGuid();
            }

            this.VersionId++;
        }

        public void CreateMacroTemplDocuments()
        {
            if (this.MacroTemplDocuments == null)
            {
                this.MacroTemplDocuments = new List<Document>();
            }
        }

        /// <summary>
        /// A document (without pages) for the template of a macro type, drawing the given chain,
        /// which is bound to the type. It shares this project's data and library; it is not added to
        /// MacroTemplDocuments.
        /// </summary>
        public Document NewMacroDocument(string fullName, TemplMacroTagType type, LogicChain chain)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (chain == null)
            {
                throw new ArgumentNullException(nameof(chain));
            }

            chain.MacroTagType = type;
            return new Document(this.GridStep, this.Data, chain)
            {
                FullName = fullName,
                Author = this.Author,
                Library = this.Library,
            };
        }

        /// <summary>
        /// Sets the links a stored document does not keep: pages to their drawing and shapes to
        /// their page, copy marks cleared; the same for the macro-template documents and the
        /// stencil books. Safe to call again.
        /// </summary>
        public void RestoreOnLoad()
        {
            if (this.Library == null)
            {
                this.Library = new Library();
            }

            this.RestorePages();
            foreach (var book in this.Library.books)
            {
                book.drawing?.RestoreLinks();
                book.stencils.ForEach(s => s.Book = book);
            }

            if (this.MacroTemplDocuments != null)
            {
                foreach (var macro in this.MacroTemplDocuments)
                {
                    macro.Library = this.Library;
                    macro.RestorePages();
                }
            }
        }

        private void RestorePages()
        {
            this.RestoreLinks();
            this.ClearFromClone();
        }

        /// <summary>
        /// After every page was copied one by one (each shape's Clone set), a copied jump target
        /// still points at the original jump source when the source lies on another page: point
        /// the copies at each other.
        /// </summary>
        public void BindJumpsAfterCopyDocument()
        {
            foreach (var target in this.Pages.SelectMany(p => p.Shapes).OfType<JumpDstShape>())
            {
                var targetCopy = target.Clone as JumpDstShape;
                var sourceCopy = target.SrcJump?.Clone as JumpSrcShape;
                if (targetCopy == null || sourceCopy == null)
                {
                    continue;
                }

                targetCopy.SrcJump = sourceCopy;
                if (sourceCopy.DestJumps == null)
                {
                    sourceCopy.DestJumps = new List<JumpDstShape>();
                }

                if (!sourceCopy.DestJumps.Contains(targetCopy))
                {
                    sourceCopy.DestJumps.Add(targetCopy);
                }
            }
        }
    }
}
