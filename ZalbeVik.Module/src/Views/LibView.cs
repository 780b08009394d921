/*
 * Code-behind for the stencil library panel, exposed as an IView whose title is a localized string
 * and whose body is the control itself. The constructor resolves the LbStencils list box from the
 * XAML. A pointer press on a stencil image starts a copy drag that carries the stencil under the
 * "Stencil" key, which DocView reads on drop. Presses on titles and the Enter and Escape keys
 * switch stencil-title and book-name editing on and off through the LibraryViewModel held in
 * DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalbeVik.Module.ViewModels;

namespace ZalbeVik.Module.Views
{
    using IxmeDex.Core;

    public class LibView : UserControl, IView
    {
        private ListBox LbStencils;
        public LibView()
        {
            InitializeComponent();
            // Throws during construction if the XAML has no LbStencils control, so later handlers
            // can use the field directly.
            LbStencils = this.FindControl<ListBox>("LbStencils");
            if (LbStencils == null)
            {
                throw new ArgumentNullException(nameof(LbStencils));
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public string Title
        {
            get { return Culture.Strings.LibraryTitleWindow; }
        }

        public object Body
        {
            get { return this; }
        }

        /// <summary>
        /// Backing flag kept next to IsVisible; the setter writes both, so Visible reads back the
        /// last value assigned.
        /// </summary>
        private bool visible = false;

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (value)
                {
                    IsVisible = true;
                }
                else
                {
                    IsVisible = false;
                }
                visible = value;
            }
        }

        /// <summary>
        /// Checks every list item against the pressed image, comparing its Source with each
        /// stencil's ImageData; a match starts a copy drag of that stencil.
        /// </summary>
        private void Canvas_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            foreach (var obj in LbStencils.Items)
            {
                var stencil = obj as StencilData;
                var sourceImg = sender as Image;

                if (sourceImg.Source == stencil.ImageData)
                {
                    var dataObject = new DataObject();
                    dataObject.Set("Stencil", stencil.Stencil);

                    DragDrop.DoDragDrop(e, dataObject, DragDropEffects.Copy);
                }


                // When the pressed image belongs to the selected book's current stencil and that
                // stencil's name is being edited, the pending rename is committed.
                if (sourceImg.DataContext is StencilData
                    && (base.DataContext as LibraryViewModel).SelectedBook.Current == sourceImg.DataContext
                    && (base.DataContext as LibraryViewModel).SelectedBook.Current.IsStencilNameEditing)
                {
                    (base.DataContext as LibraryViewModel).SelectedBook.RenameStencil();
                }
            }
        }

        /// <summary>
        /// Only a left-button press on a title bound to StencilData turns on title editing for that
        /// stencil.
        /// </summary>
        private void TextBlock_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            var pointerPoint = e.GetCurrentPoint(this);
            if (pointerPoint.Properties.IsLeftButtonPressed)
            {
                if ((sender as TextBlock).DataContext is StencilData)
                {
                    ((sender as TextBlock).DataContext as StencilData).SetTitleEditMode(true);
                }
            }
        }


        /// <summary>
        /// Escape in the list box ends editing of the selected stencil's title and of the book
        /// name, and Enter in a text box commits the stencil rename; other keys and senders pass
        /// through unhandled.
        /// </summary>
        private void StencilView_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is ListBox)
            {
                if (e.Key == Key.Escape)
                {
                    if (LbStencils.SelectedItem != null)
                    {
                        (LbStencils.SelectedItem as StencilData).SetTitleEditMode(false);
                    }
                    (base.DataContext as LibraryViewModel).SetBookNameEditMode(false);
                    e.Handled = true;
                    return;
                }
            }
            if (sender is TextBox)
            {
                if (e.Key == Key.Enter)
                {
                    (base.DataContext as LibraryViewModel).SelectedBook.RenameStencil();
                    e.Handled = true;
                    return;
                }
            }
        }


        /// <summary>
        /// Escape leaves book-name editing and Enter commits the new name through RenameBook; both
        /// mark the key handled so it goes no further.
        /// </summary>
        private void TboxBookName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                (base.DataContext as LibraryViewModel).SetBookNameEditMode(false);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                (base.DataContext as LibraryViewModel).RenameBook();
                e.Handled = true;
                return;
            }
        }
    }
}
