/*
 * Wraps one MacroBook for the library view. It builds a StencilData for each stencil, takes each
 * image from the LoadImage delegate, and selects the first stencil. Add, delete and rename are
 * never applied directly: each public method builds a command with LibraryCmdCreator and pushes it
 * to the editor. The matching private callback then updates Stencils and calls the optional
 * execUpdate action.
 */
using Avalonia.Media.Imaging;
using IxmeDex.DOM;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;
using Drawio;
using Drawio.Stencils;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class BookViewModel : ViewModel
    {
        private readonly Editor mainEditor;
        private StencilData current;
        private readonly LoadImage loadImage;
        private readonly Action<object> execUpdate;

        public BookViewModel(Editor mainEditor, MacroBook book, LoadImage loadImage, Action<object> execUpdate)
        {
            this.mainEditor = mainEditor ?? throw new ArgumentNullException(nameof(mainEditor));
            Book = book ?? throw new ArgumentNullException(nameof(book));
            this.loadImage = loadImage ?? throw new ArgumentNullException(nameof(loadImage));

            foreach (Stencil stencil in book.stencils)
            {
                StencilData sd = new StencilData(mainEditor, stencil as MacroStencil, loadImage(stencil as MacroStencil));
                Stencils.Add(sd);
            }

            // An empty book leaves Current null, which keeps LibraryViewModel's delete-stencil
            // command disabled.
            Current = Stencils.Count > 0 ? Stencils[0] : null;
            this.execUpdate = execUpdate;
        }

        public ObservableCollection<StencilData> Stencils { get; set; } = new ObservableCollection<StencilData>();

        public MacroBook Book { get; }

        public StencilData Current
        {
            get
            {
                return current;
            }

            set
            { 
                // An unfinished rename on the stencil being left is closed first, so it is not
                // left open on an item that is no longer selected.
                if (current != null && current.IsStencilNameEditing)
                    current.SetTitleEditMode(false);

                current = value;
                OnPropertyChanged("Current");
            }
        }

        public string Title => Book.Title;

        /// <summary>
        /// One handler serves both directions of the command: Executed true appends the carried
        /// StencilData and false removes it.
        /// </summary>
        private void OnAddBookStencil(object sender, CommandStencilEventArgs e)
        {
            if (e.Executed)
                Stencils.Add(e.CurrentStencilData);
            else
                Stencils.Remove(e.CurrentStencilData);

            execUpdate?.Invoke(this);
        }

        /// <summary>
        /// The reverse direction reinserts at the Index that DeleteStencil captured before the
        /// command ran. For example, deleting the third of five stencils gives Index 2, and
        /// reversing puts it back at position 2.
        /// </summary>
        private void OnDelBookStencil(object sender, CommandDelStencilEventArgs e)
        {
            if (e.Executed)
                Stencils.Remove(e.CurrentStencilData);
            else
                Stencils.Insert(e.Index, e.CurrentStencilData);

            execUpdate?.Invoke(this);
        }

        /// <summary>
        /// Only the matching item leaves edit mode, and SetTitleEditMode(false) re-raises Title so
        /// the view shows the stencil's current name.
        /// </summary>
        private void OnRenameStencil(object sender, CommandStencilEventArgs e)
        {
            foreach (StencilData sd in Stencils)
            {
                if (sd == e.CurrentStencilData)
                {
                    sd.SetTitleEditMode(false);
                    break;
                }
            }

            execUpdate?.Invoke(this);
        }

        public void AddStencil(string name)
        {
            Command cmd = LibraryCmdCreator.AddStencil(mainEditor, string.Format(Strings.CmdAddStencil, name, Book.Title), Book, name, loadImage,
                OnAddBookStencil);
            mainEditor.PushCommand(cmd);
        }

        public void DeleteStencil(StencilData sd)
        {
            Command cmd = LibraryCmdCreator.DelStencil(mainEditor, string.Format(Strings.CmdDelStencil, sd.Title, Book.Title),
                Book, sd, Stencils.IndexOf(sd), OnDelBookStencil);
            mainEditor.PushCommand(cmd);
        }

        /// <summary>
        /// Requires Current to be set. The trimmed NewTitle must be non-empty, otherwise an error
        /// is logged. A title equal to the current one pushes no command.
        /// </summary>
        public void RenameStencil()
        {
            string newName = current.NewTitle.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                mainEditor.LogService.Error(this, Strings.LibErrorRenameStencilEmpty, null);
                return;
            }

            if (current.Title.Equals(newName))
                return;

            Command cmd = LibraryCmdCreator.RenameStencil(mainEditor, string.Format(Strings.CmdRenameStencil, current.Title, current.NewTitle, Book.Title), current, newName, OnRenameStencil);
            mainEditor.PushCommand(cmd);
        }
    }
}
