using System.Threading.Tasks;
using IxmeDex.DOM;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>Makes an empty document of the project's kind (version converter).</summary>
    public delegate Document MakeDocument();

    /// <summary>Draws a stencil's preview.</summary>
    public delegate Avalonia.Media.Imaging.Bitmap LoadImage(MacroStencil stencil);

    /// <summary>Tells whether a book name may be used.</summary>
    public delegate bool ValidateBookName(string name);

    /// <summary>Asks for a new book's name; null when cancelled. (The window of the same name is Views.BookNameDialog.)</summary>
    public delegate Task<string> BookNameDialog();
}
