/*
 * A per-stencil item of a book view that holds the MacroStencil, its preloaded image object and
 * the inline title-edit state. Entering edit mode copies Title into NewTitle as the edit buffer,
 * which BookViewModel.RenameStencil later trims and submits.
 */
using IxmeDex.DOM;
using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class StencilData : ViewModel
    {
        private readonly Editor mainEditor;

        public StencilData(Editor mainEditor, MacroStencil stencil, object imageData)
        {
            this.mainEditor = mainEditor ?? throw new ArgumentNullException(nameof(mainEditor));
            Stencil = stencil ?? throw new ArgumentNullException(nameof(stencil));
            ImageData = imageData ?? throw new ArgumentNullException(nameof(imageData));
        }

        public MacroStencil Stencil { get; }
 
        public string NewTitle { get; set; }

        public string Title => Stencil.Title;

        public object ImageData { get; }

        public bool IsStencilNameEditing { get; private set; } = false;

        public bool IsStencilNameFixed => !IsStencilNameEditing;

        /// <summary>
        /// Notifications are raised on every call, even when the mode does not change. Leaving edit
        /// mode re-raises Title so a renamed stencil shows its current name.
        /// </summary>
        public void SetTitleEditMode(bool isEditing)
        {
            IsStencilNameEditing = isEditing;

            OnPropertyChanged("IsStencilNameEditing");
            OnPropertyChanged("IsStencilNameFixed");

            if (isEditing)
            {
                NewTitle = Title;
                OnPropertyChanged("NewTitle");
            }
            else
                OnPropertyChanged("Title");
        }
    }
}
