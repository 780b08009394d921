/*
 * Pairs a Page with a summary string. Only PageSummary raises change notification; setting Page
 * raises none.
 */
using ZalbeVik.Reactive;
using Drawio;

namespace ZalbeVik.Module.ViewModels
{
    public class PageViewModel : ViewModel
    {
        private string pageSummary;

        public Page Page { get; set; }

        public string PageSummary
        {
            get
            {
                return pageSummary;
            }

            set
            {
                pageSummary = value;
                OnPropertyChanged(nameof(PageSummary));
            }
        }
    }
}
