/*
 * Wraps a change of the document's author and comment into an undoable command, and the factory
 * method only forwards its arguments. The command reads the current author and comment when it is
 * constructed. Execute writes the new pair, and Cancel writes the stored pair back.
 */
using System;
using Drawio;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Builds the undoable commands on the document's own properties.
    /// </summary>
    public static class DocumentCmdCreator
    {
        public static Command UpdateComment(Editor editor, string title, string author, string comment)
            => new UpdateCommentCommand(editor, title, author, comment);
    }

    /// <summary>
    /// Sets the author and comment of the document; undo puts back the ones it had.
    /// </summary>
    public class UpdateCommentCommand : Command
    {
        private readonly Editor docEditor;
        private readonly string cmdTittle;
        private readonly string author;
        private readonly string comment;
        private readonly string oldAuthor;
        private readonly string oldComment;

        public UpdateCommentCommand(Editor editor, string cmdTittle, string author, string comment) : base(editor)
        {
            docEditor = editor;
            this.cmdTittle = cmdTittle;
            this.author = author;
            this.comment = comment;
            // The old values are captured at construction, not at Execute, so undo overwrites any
            // edit made between the two.
            oldAuthor = editor.Document.Author;
            oldComment = editor.Document.Comment;
        }

        public override string Title => cmdTittle;

        protected override void Execute()
        {
            docEditor.Document.Author = author;
            docEditor.Document.Comment = comment;
        }

        protected override void Cancel()
        {
            docEditor.Document.Author = oldAuthor;
            docEditor.Document.Comment = oldComment;
        }
    }
}
