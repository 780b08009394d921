namespace IxmeDex.DOM
{
    using System;
    using Drawio;
    using Drawio.Stencils;

    /// <summary>
    /// A book of the project library. Its drawing is a document of its own (sharing the project's
    /// data and chain) whose name is the book's title and whose pages hold the stencils.
    /// </summary>
    public class MacroBook : Book
    {
        public MacroBook(Document document)
            : base(document ?? throw new ArgumentNullException(nameof(document)))
        {
        }
    }

    /// <summary>
    /// A stencil of a project book: copies of the fragment's shapes, with their packed data, on a
    /// page of the book's document.
    /// </summary>
    public class MacroStencil : Stencil
    {
        public MacroStencil(MacroBook book, string title, PageFragment fragment)
            : base(book ?? throw new ArgumentNullException(nameof(book)), title, fragment)
        {
        }
    }
}
