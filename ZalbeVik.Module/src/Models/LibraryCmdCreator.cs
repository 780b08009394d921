/*
 * Static factory for the library's stencil and book commands. Each method passes its arguments
 * unchanged to the constructor of the matching command and returns the new instance. No argument
 * is checked or altered here. The caller supplies the editor, a cmdTittle string and an event
 * handler whose argument type differs by command.
 */
using IxmeDex.DOM;
using ZalbeVik.Module.ViewModels;
using System;

namespace ZalbeVik.Module.Models
{
    public static class LibraryCmdCreator
    {
        /// <summary>
        /// The stencil is added by name into the given macroBook, with loadImage passed along; the
        /// handler type is shared with RenameStencil.
        /// </summary>
        public static AddStencilCommand AddStencil(
            Editor editor,
            string cmdTittle,
            MacroBook macroBook,
            string stencilName,
            LoadImage loadImage,
            EventHandler<CommandStencilEventArgs> handler)
        {
            return new AddStencilCommand(editor, cmdTittle, macroBook, stencilName, loadImage, handler);
        }
        
        /// <summary>
        /// The stencil is passed both as its data and as an index, and the two are not compared
        /// here.
        /// </summary>
        public static DelStencilCommand DelStencil(
            Editor editor,
            string cmdTittle,
            MacroBook macroBook,
            StencilData stencilData,
            int stencilIndex,
            EventHandler<CommandDelStencilEventArgs> handler)
        {
            return new DelStencilCommand(editor, cmdTittle, macroBook, stencilData, stencilIndex, handler);
        }

        /// <summary>
        /// Takes no book argument, only the stencil data and its new title.
        /// </summary>
        public static RenameStencilCommand RenameStencil(
            Editor editor,
            string cmdTittle,
            StencilData stencilData,
            string stencilNewTitle,
            EventHandler<CommandStencilEventArgs> handler)
        {
            return new RenameStencilCommand(editor, cmdTittle, stencilData, stencilNewTitle, handler);
        }

        /// <summary>
        /// Only a name is needed to create a book; no view model exists for it yet.
        /// </summary>
        public static AddBookCommand AddLibraryBook(
            Editor editor,
            string cmdTittle,
            string bookName,
            EventHandler<CommandBookEventArgs> handler)
        {
            return new AddBookCommand(editor, cmdTittle, bookName, handler);
        }

        /// <summary>
        /// The index is passed as given; this factory does not check it against the library's
        /// books.
        /// </summary>
        public static DelBookCommand DelLibraryBook(
            Editor editor,
            string cmdTittle,
            BookViewModel vmBook,
            int bookIndex,
            EventHandler<CommandDelBookEventArgs> handler)
        {
            return new DelBookCommand(editor, cmdTittle, vmBook, bookIndex, handler);
        }

        /// <summary>
        /// Unlike AddLibraryBook, an existing book is passed as its view model.
        /// </summary>
        public static RenameBookCommand RenameBook(
            Editor editor,
            string cmdTittle,
            BookViewModel vmBook,
            string bookNewName,
            EventHandler<CommandRenameBookEventArgs> handler)
        {
            return new RenameBookCommand(editor, cmdTittle, vmBook, bookNewName, handler);
        }
    }
}
