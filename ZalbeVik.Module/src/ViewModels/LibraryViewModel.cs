/*
 * Drives the library panel. It mirrors the editor's library books as BookViewModel items, tracks
 * the selected book and its inline rename state, and exposes commands to create, delete and import
 * books and to delete stencils. Book creation, deletion and renaming are pushed to the editor as
 * LibraryCmdCreator commands, and their private callbacks then adjust Books and SelectedBook.
 * Import calls the editor directly and rebuilds the list afterwards. Each command first closes the
 * book-name editor so an unfinished rename does not outlive the action.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using IxmeDex.Core;
using IxmeDex.DOM;
using ZalbeVik.Module.Culture;
using ZalbeVik.Module.Views;
using ZalbeVik.Reactive;
using Drawio;
using Drawio.Stencils;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZalbeVik.Module.Models;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using PropertyBool = ZalbeVik.Reactive.PropertyBool;
using IxmeDex.Files;

namespace ZalbeVik.Module.ViewModels
{
    public class LibraryViewModel : ViewModel
    {
        private readonly Module ownerModule;
        private BookViewModel selectedBook;
        private readonly BookNameDialog bookNameDialog;
        private readonly LoadImage loadImage;
        private readonly IDialogService dialogService;
        private readonly ILogService logService;
        private readonly Action<object> execUpdate;

        private ReactiveCommand<Unit, Task> newBookCommand;
        private ReactiveCommand<Unit, Unit> delBookCommand;
        private ReactiveCommand<Unit, Unit> deleteStencilCommand;
        private ReactiveCommand<Unit, Task> importBookCommand;

        /// <summary>
        /// Only execUpdate may be null, and it is passed to every BookViewModel. Books is filled
        /// here, so ownerModule.Editor must already answer GetLibraryBooks.
        /// </summary>
        public LibraryViewModel(Module ownerModule, BookNameDialog bookNameDialog, LoadImage loadImage, IDialogService dialogService,
            ILogService logService, Action<object> execUpdate)
        {
            this.ownerModule = ownerModule ?? throw new ArgumentNullException(nameof(ownerModule));
            this.bookNameDialog = bookNameDialog ?? throw new ArgumentNullException(nameof(bookNameDialog));
            this.loadImage = loadImage ?? throw new ArgumentNullException(nameof(loadImage));
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.logService = logService ?? throw new ArgumentNullException(nameof(logService));
            this.execUpdate = execUpdate;

            UpdateBookList();
        }

        public ObservableCollection<BookViewModel> Books { get; set; } = new ObservableCollection<BookViewModel>();

        /// <summary>
        /// The selected MacroBook is remembered before clearing and matched by Equals among the
        /// rebuilt wrappers, falling back to the first book. All wrappers are new, so each book's
        /// stencil selection resets to its first stencil.
        /// </summary>
        public void UpdateBookList()
        {
            MacroBook cur_book = SelectedBook?.Book;
            Books.Clear();

            foreach (Book book in ownerModule.Editor.GetLibraryBooks())
            {
                Books.Add(new BookViewModel(ownerModule.Editor, book as MacroBook, loadImage, execUpdate));
            }

            if (Books.Count() > 0)
            {
                if (cur_book != null)
                {
                    BookViewModel cb = Books.FirstOrDefault(a => a.Book.Equals(cur_book));
                    if (cb != null)
                        SelectedBook = cb;
                    else
                        SelectedBook = Books[0];
                }
                else
                    SelectedBook = Books[0];
            }
        }

        /// <summary>
        /// A name passes when it is non-empty and no book has exactly that Title. The == operator
        /// compares ordinally and case-sensitively, and nothing is trimmed.
        /// </summary>
        public bool ValidateBookName(string bookName)
        {
            if (string.IsNullOrEmpty(bookName))
                return false;

            if (FindBookByName(bookName))
                return false;

            return true;
        }

        public BookViewModel SelectedBook
        {
            get
            {
                return selectedBook;
            }

            set
            {
                selectedBook = value;
                OnPropertyChanged(nameof(SelectedBook));
            }
        }

        /// <summary>
        /// Numbering starts after the book count and climbs past titles already taken. With 3 books
        /// the first candidate uses 4; if that title exists, 5, 6 and so on are tried until
        /// FindBookByName finds no match.
        /// </summary>
        public string GetNewBookName()
        {
            int bookNumber = Books.Count() + 1;
            string bookName = string.Format(Strings.BookDefaultName, bookNumber);
            if (!FindBookByName(bookName))
                return bookName;

            do
            {
                ++bookNumber;
                bookName = string.Format(Strings.BookDefaultName, bookNumber);
            } while (FindBookByName(bookName));

            return bookName;
        }

        /// <summary>
        /// Поиск книги по имени.
        /// </summary>
        /// <param name="s">Имя.</param>
        /// <returns>True - книга найден или False - книга не найдена.</returns>
        private bool FindBookByName(string s)
        {
            foreach (BookViewModel book in Books)
            {
                if (book.Title == s)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Executed true appends and selects a fresh wrapper. False finds the wrapper of the same
        /// MacroBook by Equals, removes it, and selects the first remaining book or null.
        /// </summary>
        private void OnAddLibraryBook(object sender, CommandBookEventArgs e)
        {
            if (e.Executed)
            {
                BookViewModel bvm = new BookViewModel(ownerModule.Editor, e.CurrentMacroBook, loadImage, execUpdate);
                Books.Add(bvm);
                SelectedBook = bvm;
            }
            else
            {
                BookViewModel bvm = Books.FirstOrDefault(a => a.Book.Equals(e.CurrentMacroBook));
                if (bvm != null)
                {
                    Books.Remove(bvm);
                    if (Books.Count > 0)
                        SelectedBook = Books.First();
                    else
                        SelectedBook = null;
                }
            }

            execUpdate?.Invoke(this);
        }

        /// <summary>
        /// Passing an async lambda to ReactiveCommand.Create makes the command's result the Task
        /// itself, so execution returns at the first await. A null or empty name from the dialog
        /// leaves the library unchanged.
        /// </summary>
        public virtual ReactiveCommand<Unit, Task> NewBookCommand => newBookCommand ?? (newBookCommand = ReactiveCommand.Create(async () =>
            {
                SetBookNameEditMode(false);
                string bookName = await bookNameDialog();
                if (string.IsNullOrEmpty(bookName))
                    return;

                Command cmd = LibraryCmdCreator.AddLibraryBook(ownerModule.Editor, string.Format(Strings.CmdAddBook, bookName),
                    bookName, OnAddLibraryBook);
                ownerModule.Editor.PushCommand(cmd);
            }));

        /// <summary>
        /// The event carries the wrapper itself, so the reverse direction reinserts the same
        /// instance, with its stencil selection, at the Index read in DelBookCommand. For example,
        /// deleting the second of three books gives Index 1.
        /// </summary>
        private void OnDelLibraryBook(object sender, CommandDelBookEventArgs e)
        {
            if (e.Executed)
            {
                Books.Remove(e.CurrentBook);

                if (Books.Count > 0)
                    SelectedBook = Books.First();
                else
                    SelectedBook = null;
            }
            else
            {
                Books.Insert(e.Index, e.CurrentBook);
                SelectedBook = e.CurrentBook;
            }

            execUpdate?.Invoke(this);
        }

        /// <summary>
        /// Enabled while a book is selected. A book that has stencils needs an answer other than No
        /// to the warning, while an empty book is deleted without asking. The index is read before
        /// the command is pushed, while the book is still in Books.
        /// </summary>
        public virtual ReactiveCommand<Unit, Unit> DelBookCommand => delBookCommand ?? (delBookCommand = ReactiveCommand.Create(
            () =>
            {
                SetBookNameEditMode(false);
                if (SelectedBook?.Stencils.Count > 0)
                {
                    ShowMessageResult result = dialogService.ShowMessage(Strings.MessageWarningNoEmptyBook, ShowBoxButton.YesNo,
                        ShowBoxImage.Warning);
                    if (result == ShowMessageResult.No)
                        return;
                }

                BookViewModel bvm = SelectedBook;
                if (bvm != null)
                {
                    Command cmd = LibraryCmdCreator.DelLibraryBook(ownerModule.Editor, string.Format(Strings.CmdDelBook, bvm.Book.Title), bvm,
                        Books.IndexOf(bvm), OnDelLibraryBook);
                    ownerModule.Editor.PushCommand(cmd);
                }
            }, new PropertyBool(this, a => SelectedBook != null).WhenAnyValue(x => x.IsTrue)));

        /// <summary>
        /// Enabled only while the selected book has a current stencil; the deletion goes through
        /// BookViewModel.DeleteStencil.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DeleteStencilCommand => deleteStencilCommand ?? (deleteStencilCommand =
            ReactiveCommand.Create(() =>
            {
                SetBookNameEditMode(false);
                SelectedBook.DeleteStencil(SelectedBook.Current);
            }, new PropertyBool(this, a => SelectedBook?.Current != null).WhenAnyValue(x => x.IsTrue)));

        /// <summary>
        /// Enabled only while ownerModule.IsMain is true. A file is picked and its storage
        /// presentation resolved; if there is none, an error message is shown and the import stops.
        /// The document is then opened, with open errors shown rather than rethrown, and its books
        /// are offered in the import dialog.
        /// </summary>
        public ReactiveCommand<Unit, Task> ImportBookCommand => importBookCommand ?? (importBookCommand = ReactiveCommand.Create(async () =>
        {
            SetBookNameEditMode(false);
            string storname = dialogService.GetFile(string.Empty, string.Format(Strings.AppFilesTemplate, Module.DIADEM_FILE_EXTENSION),
                Strings.DocumenFileName);
            if (!string.IsNullOrEmpty(storname))
            {
                var sp = TypeStoragePresentation.GetStoragePresentation(storname);
                if (sp == null)
                {
                    dialogService.ShowMessage(Strings.MessageErrorNoIxmeDexFormat, ShowBoxButton.OK, ShowBoxImage.Error);
                    return;
                }

                // The using block spans the dialog and both awaited import calls, so the storage
                // is disposed only after they finish.
                using (var storage = JsonStorage.CreateExisting(storname, dialogService, sp))
                {
                    Document srcDocum = null;

                    try
                    {
                        srcDocum = storage.Open();
                    }
                    catch (Exception e)
                    {
                        dialogService.ShowMessage(string.Format(Strings.DocumenErrorOpen, e.Message), ShowBoxButton.OK, ShowBoxImage.Error);
                    }

                    if (srcDocum != null)
                    {
                        BookImportViewModel vmBookImport = new BookImportViewModel();
                        // The VirtualBook entry is listed first and preselected. Keeping it
                        // imports the whole library through ImportLibrary, while picking a real
                        // book imports only that book.
                        vmBookImport.BookItems.Add(new VirtualBook());
                        vmBookImport.SelectedBookItem = vmBookImport.BookItems[0];
                        foreach (Book book in ownerModule.Editor.GetBooksImportLibrary(srcDocum))
                            vmBookImport.BookItems.Add(book);

                        BookImportDialog dlgImport = new BookImportDialog
                        {
                            DataContext = vmBookImport
                        };

                        vmBookImport.OnCloseWindow += dlgImport.OnCloseWindow;

                        // A false dialog result aborts the import. Outside a classic desktop
                        // lifetime no dialog appears, so the preselected VirtualBook leads to a
                        // full library import.
                        if (Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                        {
                            bool res = await dlgImport.ShowDialog<bool>(lifetime.MainWindow);
                            if (!res)
                                return;
                        }

                        if (vmBookImport.SelectedBookItem is VirtualBook)
                        {
                            await ownerModule.Editor.ImportLibrary(srcDocum);
                        }
                        else
                        {
                            await ownerModule.Editor.ImportBookLibrary(srcDocum, vmBookImport.SelectedBookItem);
                        }

                        // Books and macro types may have changed in the editor, so the list is
                        // rebuilt and the module refreshes its macro type lists.
                        UpdateBookList();
                        ownerModule.UpdateMacroTypeLists();
                    }
                }
            }
        }, new PropertyBool(this, a => ownerModule.IsMain).WhenAnyValue(x => x.IsTrue)));

        /// <summary>
        /// Edit buffer for the inline rename: it is filled from the selected title on entering edit
        /// mode and trimmed by RenameBook.
        /// </summary>
        public string NewBookName { get; set; }

        private bool isBookNameEditing = false;
        /// <summary>
        /// The setter ignores the assigned value and toggles the mode, so every assignment flips
        /// it.
        /// </summary>
        public bool IsBookNameEditing
        {
            get
            {
                return isBookNameEditing;
            }

            set
            {
                if (isBookNameEditing)
                {
                    SetBookNameEditMode(false);
                }
                else
                {
                    SetBookNameEditMode(true);
                }
            }
        }

        public bool IsBookNameFixed => !isBookNameEditing;

        /// <summary>
        /// Asking to leave edit mode when not editing does nothing, so commands can call this
        /// unconditionally. Entering edit mode copies SelectedBook.Title into NewBookName, so a
        /// book must be selected. Leaving re-raises SelectedBook so the view re-reads the title.
        /// </summary>
        public void SetBookNameEditMode(bool isEditing)
        {
            if (!isBookNameEditing && !isEditing)
                return;

            isBookNameEditing = isEditing;
            OnPropertyChanged("IsBookNameEditing");
            OnPropertyChanged("IsBookNameFixed");
            if (isEditing)
            {
                NewBookName = SelectedBook.Title;
                OnPropertyChanged("NewBookName");
            }
            else
                OnPropertyChanged("SelectedBook");
        }

        /// <summary>
        /// Closes edit mode and rebuilds Books; UpdateBookList then tries to reselect the same
        /// MacroBook by Equals.
        /// </summary>
        private void OnRenameBook(object sender, CommandRenameBookEventArgs e)
        {
            SetBookNameEditMode(false);
            UpdateBookList();
        }

        /// <summary>
        /// Uses the trimmed NewBookName: whitespace-only input logs an error, and an unchanged
        /// title pushes no command. SelectedBook must be set.
        /// </summary>
        public void RenameBook()
        {
            string bookName = NewBookName.Trim();
            if (string.IsNullOrEmpty(bookName))
            {
                logService.Error(this, Strings.BookRenameEmptyError, null);
                return;
            }

            if (SelectedBook.Title.Equals(bookName))
                return;

            Command cmd = LibraryCmdCreator.RenameBook(ownerModule.Editor,
                string.Format(Strings.CmdRenameBook, SelectedBook.Title, bookName), SelectedBook, bookName, OnRenameBook);
            ownerModule.Editor.PushCommand(cmd);
        }
    }
}
