/*
 * Lists every place a given macro template type is used, for an information window. The
 * constructor scans the module's main document pages, then each macro template document's pages,
 * then each library book's stencils, and adds a numbered row for each matching shape. OkCommand
 * only raises the close event. A small view model holding a password text shares the file.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    using IxmeDex.DbAccess;

    using ZalbeVik.Module.Culture;
    using ZalbeVik.Reactive;

    using IxmeDex.Core;

    using ReactiveUI;

    using TemplMacroTagType = IxmeDex.DbAccess.TemplMacroTagType;
    using PackedTag = IxmeDex.DOM.PackedTag;

    /// <summary>
    /// One usage row: a running number, the document or library it is in, the page or book, and the
    /// element text.
    /// </summary>
    public class MacroTypeRefViewModel
    {
        public uint Num { get; set; }

        public string DocumentName { get; set; }
        
        public string PageName { get; set; }

        public string ElementLabel { get; set; }
    }

    public class MacroTypeInfoViewModel : ViewModel
    {
        public string WindowTitle => string.Format(
            Strings.MacroTypeInfoTitleWindow,
            this.templMacro.Label);
        
        public event EventHandler OnCloseWindow;

        public ObservableCollection<MacroTypeRefViewModel> MacroReferences { get; } =
            new ObservableCollection<MacroTypeRefViewModel>();

        /// <summary>
        /// Numbers run on across all three scans, so two hits in the main document and one in a
        /// template give 1, 2 and 3. Document shapes count when their data is a GenericTag of this
        /// type, and library shapes when it is a PackedTag of it.
        /// </summary>
        public MacroTypeInfoViewModel(Module module, TemplMacroTagType templMacro)
        {
            this.templMacro = templMacro ?? throw new ArgumentNullException(nameof(templMacro));

            uint num = 1;
            foreach (Drawio.Page page in module.Document.Pages)
            {
                foreach (Drawio.Shape s in page.Shapes)
                {
                    if (s.Data != null && (s.Data is GenericTag) &&
                        (s.Data as GenericTag).UnitType.Equals(templMacro))
                    {
                        this.MacroReferences.Add(
                            new MacroTypeRefViewModel
                                {
                                    Num = num++, DocumentName = Strings.MainText,
                                    PageName = page.Name,
                                    ElementLabel = string.Format(
                                        Strings.ElementFormat,
                                        (s.Data as GenericTag).UnitType.Label,
                                        (s.Data as GenericTag).ID)
                                });
                    }
                }
            }

            foreach (var doc in module.Document.MacroTemplDocuments)
            {
                foreach (Drawio.Page page in doc.Pages)
                {
                    foreach (Drawio.Shape s in page.Shapes)
                    {
                        if (s.Data != null && s.Data is GenericTag &&
                            (s.Data as GenericTag).UnitType.Equals(templMacro))
                        {
                            // Template rows name their document by the label of the template's
                            // macro type.
                            this.MacroReferences.Add(
                                new MacroTypeRefViewModel
                                    {
                                        Num = num++, DocumentName = string.Format(Strings.MacroTemplateText, doc.Chain.MacroTagType.Label),
                                        PageName = page.Name,
                                        ElementLabel = string.Format(
                                            Strings.ElementFormat,
                                            (s.Data as GenericTag).UnitType.Label,
                                            (s.Data as GenericTag).ID)
                                    });
                        }
                    }
                }
            }
            
            foreach (var book in module.Document.Library.books)
            {
                foreach (var stencil in book.stencils)
                {
                    foreach (Drawio.Shape s in stencil.Page.Shapes)
                    {
                        if (s.Data != null && s.Data is PackedTag &&
                            (s.Data as PackedTag).UnitType.Equals(templMacro))
                        {
                            // For library rows, the book title fills the page column and the
                            // stencil title fills the element column.
                            this.MacroReferences.Add(
                                new MacroTypeRefViewModel
                                    {
                                        Num = num++, DocumentName = Strings.LibraryText,
                                        PageName = book.Title,
                                        ElementLabel = stencil.Title
                                    });
                        }
                    }
                }
            }
        }

        private readonly TemplMacroTagType templMacro;

        private ReactiveCommand<Unit, Unit> okCommand;

        public ReactiveCommand<Unit, Unit> OkCommand => okCommand ?? (okCommand =
                                                            ReactiveCommand.Create(() =>
                                                                {
                                                                    this.OnCloseWindow?.Invoke(this, null);
                                                                }));
    }

    /// <summary>
    /// Holds a password text, which starts empty rather than null.
    /// </summary>
    public class MacroTypePasswordViewModel : ViewModel
    {
        public MacroTypePasswordViewModel()
        {
        }

        public string Password { get; set; } = string.Empty;
    }
}
