/*
 * A plain pair of a display name and its GridStyle value, with no change notification.
 */
using Drawio;

namespace ZalbeVik.Module.ViewModels
{
    public class GridStyleViewModel
    {
        public string GridName { get; set; }
        public GridStyle Type { get; set; }
    }
}
