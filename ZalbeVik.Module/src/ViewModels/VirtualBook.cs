using Drawio.Stencils;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// The entry of the import dialog that stands for the whole library.
    /// </summary>
    public class VirtualBook : Book
    {
        public VirtualBook()
        {
            Title = Strings.LibraryText;
        }
    }
}
