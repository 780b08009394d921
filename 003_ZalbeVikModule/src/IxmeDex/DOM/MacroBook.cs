namespace IxmeDex.DOM
{
    using System;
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

        public void AddStencil(MacroStencil stencil)
        {
            if (stencil == null)
            {
                throw new ArgumentNullException(nameof(stencil));
            }

            this.stencils.Add(stencil);
        }
    }
}
