/*
 * Shows the author and comment of a project, copied from a bound IProjectCommentView, and writes
 * edits back to that view when ApplyCommand runs.
 */
using System;
using ZalbeVik.Module.Culture;
using ZalbeVik.Reactive;
using ReactiveUI;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
    public class HomeInfoViewModel : ViewModel, IHomeViewModel
    {
        private bool isVisible;
        public bool isEnable;

        public string Title => Strings.ProjectInfoTitleWindow;

        public HomeMode Mode => HomeMode.Info;

        public bool Visible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged(nameof(Visible));
            }
        }

        public bool Enable
        {
            get => isEnable;
            set
            {
                isEnable = value;
                OnPropertyChanged(nameof(Enable));
            }
        }

        private IProjectCommentView projectCommentView;

        /// <summary>
        /// Copies the view's current values once and raises change notifications for them, because
        /// the Author and Comment setters raise none themselves. Passing null throws before any
        /// state changes.
        /// </summary>
        public void BindProjectCommentView(IProjectCommentView projectCommentView)
        {
            this.projectCommentView = projectCommentView ?? throw new ArgumentNullException(nameof(projectCommentView));

            Author = projectCommentView.Author;
            Comment = projectCommentView.Comment;
            OnPropertyChanged(nameof(Author));
            OnPropertyChanged(nameof(Comment));
        }

        public string Author { get; set; }

        public string Comment { get; set; }

        private ReactiveCommand<Unit, Unit> applyCommand;

        /// <summary>
        /// The command does nothing until a view has been bound; once bound, it passes the current
        /// Author and Comment to the view's Update.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ApplyCommand => applyCommand ?? (applyCommand = ReactiveCommand.Create(() =>
        {
            if (projectCommentView != null)
            {
                projectCommentView.Update(Author, Comment);
            }
        }));
    }
}
