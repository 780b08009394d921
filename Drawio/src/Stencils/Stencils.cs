using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Drawio.Stencils
{
    /// <summary>
    /// A reusable piece of drawing: the shapes on its own page, placed from the page's origin.
    /// </summary>
    public class Stencil
    {
        /// <summary>
        /// Free space left round the shapes on the stencil page.
        /// </summary>
        public const int Margin = 4;

        public Stencil()
        {
        }

        /// <summary>
        /// Puts fresh copies of the fragment on a new page of the book's drawing, moved so that
        /// their bound starts at (Margin, Margin); the page is just large enough.
        /// </summary>
        public Stencil(Book book, string title, PageFragment fragment)
        {
            Book = book;
            Page = new Page(book?.drawing, 0, 0, title);
            if (fragment != null)
            {
                var f = fragment.Pull();
                var b = f.Bound;
                if (!b.IsNull)
                    f.Move(Margin - b.X, Margin - b.Y);
                Page.AddFragment(f);
            }
            FitPage();
        }

        [JsonIgnore] public Book Book { get; set; }

        public Page Page { get; set; }

        [JsonIgnore]
        public string Title
        {
            get => Page?.Name;
            set { if (Page != null) Page.Name = value; }
        }

        /// <summary>
        /// The top-level shapes of the stencil.
        /// </summary>
        [JsonIgnore]
        public List<Shape> Selected => Page?.Shapes.Where(s => s.Group == null && s.Parent == null && s.Grid == null && !(s is Drawio.Shapes.HubShape)).ToList()
                                       ?? new List<Shape>();

        [JsonIgnore] public int Width => Page?.Width ?? 0;
        [JsonIgnore] public int Height => Page?.Height ?? 0;

        /// <summary>
        /// Size of the area the shapes cover, from the page origin.
        /// </summary>
        [JsonIgnore]
        public int ContentWidth
        {
            get
            {
                var b = Page?.GetMinimizeBound() ?? new Rect(0, 0, 0, 0);
                return Math.Max(1, (int)Math.Ceiling(b.Width) + 1);
            }
        }

        [JsonIgnore]
        public int ContentHeight
        {
            get
            {
                var b = Page?.GetMinimizeBound() ?? new Rect(0, 0, 0, 0);
                return Math.Max(1, (int)Math.Ceiling(b.Height) + 1);
            }
        }

        /// <summary>
        /// Sizes the page to the shapes plus the margin.
        /// </summary>
        public void FitPage()
        {
            if (Page == null)
                return;
            Page.Width = ContentWidth + Margin;
            Page.Height = ContentHeight + Margin;
        }
    }

    /// <summary>
    /// A named set of stencils; its name is that of its drawing.
    /// </summary>
    public class Book
    {
        public Book()
        {
            drawing = new Drawing();
        }

        public Book(Drawing drawing)
        {
            this.drawing = drawing ?? new Drawing();
        }

        public Drawing drawing;
        public List<Stencil> stencils = new List<Stencil>();

        [JsonIgnore]
        public string Title
        {
            get => drawing?.Name;
            set { if (drawing != null) drawing.Name = value; }
        }

        public void AddStencil(Stencil stencil) => InsertStencil(stencils.Count, stencil);

        public void InsertStencil(int index, Stencil stencil)
        {
            stencil.Book = this;
            stencils.Insert(Math.Clamp(index, 0, stencils.Count), stencil);
            if (stencil.Page != null && !drawing.Pages.Contains(stencil.Page))
            {
                stencil.Page.Drawing = drawing;
                drawing.Pages.Add(stencil.Page);
            }
        }

        public void RemoveStencil(Stencil stencil)
        {
            stencils.Remove(stencil);
            if (stencil.Page != null)
                drawing.Pages.Remove(stencil.Page);
        }
    }

    public class Library
    {
        public List<Book> books = new List<Book>();
    }
}
