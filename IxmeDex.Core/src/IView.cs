/*
 * Describes a titled panel body that can be shown or hidden, and the five regions a shell can
 * place it in.
 */
namespace IxmeDex.Core {

    public enum RegionSide {
        Left,
        Top,
        Right,
        Bottom,
        Center
    }

    public interface IView {
        string Title { get; }
        object Body { get; }
        bool Visible { get; set; }

    }
}
