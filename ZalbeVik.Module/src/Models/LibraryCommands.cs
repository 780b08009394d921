/*
 * Undoable commands that change the project's stencil library: they add or remove a stencil in a
 * book, and add or remove a book. Each Execute changes the model first and then invokes the
 * optional handler with a true flag. Each Cancel reverses the change and invokes the handler with
 * false, so a view can follow both directions. The objects added or removed are held in fields, so
 * redo and undo act on the same instance.
 */
using System;
using Drawio;
using Drawio.Stencils;
using IxmeDex.DOM;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Adds the editor's selection as a new stencil of a book. The stencil and its preview are made
    /// once, on the first Execute, so redo and undo add and remove the same stencil.
    /// </summary>
    public class AddStencilCommand : Command
    {
        private readonly string cmdTittle;
        private readonly MacroBook macroBook;
        private readonly LoadImage loadImage;
        private readonly EventHandler<CommandStencilEventArgs> handler;
        private readonly MacroStencil stencil;
        private StencilData stencilData;

        public AddStencilCommand(Editor editor, string cmdTittle, MacroBook macroBook, string stencilName, LoadImage loadImage,
            EventHandler<CommandStencilEventArgs> handler) : base(editor)
        {
            this.macroBook = macroBook ?? throw new ArgumentNullException(nameof(macroBook));
            this.loadImage = loadImage ?? throw new ArgumentNullException(nameof(loadImage));
            this.cmdTittle = cmdTittle;
            this.handler = handler;
            // Copy is called once, here, so the stencil holds what the editor returned when the
            // command was made, not what it holds at a later redo.
            stencil = new MacroStencil(macroBook, stencilName, editor.Copy());
        }

        public override string Title => cmdTittle;

        protected override void Execute()
        {
            macroBook.AddStencil(stencil);
            // loadImage runs on the first Execute only. Later redos reuse the same StencilData, so
            // the handler receives one object for this stencil throughout.
            stencilData ??= new StencilData((Editor)editor, stencil, loadImage(stencil));
            handler?.Invoke(editor, new CommandStencilEventArgs(stencilData, true));
        }

        protected override void Cancel()
        {
            macroBook.RemoveStencil(stencil);
            handler?.Invoke(editor, new CommandStencilEventArgs(stencilData, false));
        }
    }

    /// <summary>
    /// Removes a stencil from its book; undo puts it back at its index.
    /// </summary>
    public class DelStencilCommand : Command
    {
        private readonly string cmdTittle;
        private readonly MacroBook macroBook;
        private readonly StencilData stencilData;
        /// <summary>
        /// This is the stencil's position in the book. Cancel inserts the stencil back there, and
        /// the handler receives the value unchanged.
        /// </summary>
        private readonly int index;
        private readonly EventHandler<CommandDelStencilEventArgs> handler;

        public DelStencilCommand(Editor editor, string cmdTittle, MacroBook macroBook, StencilData stencilData, int index,
            EventHandler<CommandDelStencilEventArgs> handler) : base(editor)
        {
            this.macroBook = macroBook ?? throw new ArgumentNullException(nameof(macroBook));
            this.stencilData = stencilData ?? throw new ArgumentNullException(nameof(stencilData));
            this.cmdTittle = cmdTittle;
            this.index = index;
            this.handler = handler;
        }

        public override string Title => cmdTittle;

        protected override void Execute()
        {
            macroBook.RemoveStencil(stencilData.Stencil);
            handler?.Invoke(editor, new CommandDelStencilEventArgs(stencilData, index, true));
        }

        protected override void Cancel()
        {
            // Unlike DelBookCommand, this index is not clamped and is used exactly as given to the
            // constructor.
            macroBook.InsertStencil(index, stencilData.Stencil);
            handler?.Invoke(editor, new CommandDelStencilEventArgs(stencilData, index, false));
        }
    }

    /// <summary>
    /// Adds an empty book to the project's library. The book shares the project's data and chain.
    /// </summary>
    public class AddBookCommand : Command
    {
        private readonly string cmdTittle;
        private readonly Library library;
        private readonly MacroBook macroBook;
        private readonly EventHandler<CommandBookEventArgs> handler;

        public AddBookCommand(Editor editor, string cmdTittle, string bookName, EventHandler<CommandBookEventArgs> handler) : base(editor)
        {
            var document = editor.Document;
            library = document.Library;
            this.cmdTittle = cmdTittle;
            this.handler = handler;
            // The new book gets its own Document that shares the project's grid step, data and
            // chain. It is created once, so undo and redo add and remove this same book.
            macroBook = new MacroBook(new Document(document.GridStep, document.Data, document.Chain) { Name = bookName });
        }

        public override string Title => cmdTittle;

        protected override void Execute()
        {
            // The book is appended at the end of the library, and undo removes it by reference.
            library.books.Add(macroBook);
            handler?.Invoke(editor, new CommandBookEventArgs(macroBook, true));
        }

        protected override void Cancel()
        {
            library.books.Remove(macroBook);
            handler?.Invoke(editor, new CommandBookEventArgs(macroBook, false));
        }
    }

    /// <summary>
    /// Removes a book from the library; undo puts it back where it was. The index handed in is
    /// the book's place in the panel's list.
    /// </summary>
    public class DelBookCommand : Command
    {
        private readonly string cmdTittle;
        private readonly Library library;
        private readonly BookViewModel vmBook;
        private readonly int index;
        private readonly EventHandler<CommandDelBookEventArgs> handler;
        /// <summary>
        /// This is the book's position in library.books, which can differ from the panel index. It
        /// is set again on every Execute.
        /// </summary>
        private int libraryIndex;

        public DelBookCommand(Editor editor, string cmdTittle, BookViewModel vmBook, int index, EventHandler<CommandDelBookEventArgs> handler) : base(editor)
        {
            this.vmBook = vmBook ?? throw new ArgumentNullException(nameof(vmBook));
            library = editor.Document.Library;
            this.cmdTittle = cmdTittle;
            this.index = index;
            this.handler = handler;
        }

        public override string Title => cmdTittle;

        protected override void Execute()
        {
            // The position is recorded before the removal so undo can restore it. If the book is
            // not in the list, IndexOf gives -1 and Remove changes nothing.
            libraryIndex = library.books.IndexOf(vmBook.Book);
            library.books.Remove(vmBook.Book);
            handler?.Invoke(editor, new CommandDelBookEventArgs(vmBook, index, true));
        }

        protected override void Cancel()
        {
            // The index is clamped into range: a libraryIndex of -1 inserts at 0, and 5 with three
            // books left inserts at 3, the end.
            library.books.Insert(Math.Clamp(libraryIndex, 0, library.books.Count), vmBook.Book);
            handler?.Invoke(editor, new CommandDelBookEventArgs(vmBook, index, false));
        }
    }
}
