/*
 * Named choices for the editor's tools, modes, grid and marker styles, connector kinds, alignments
 * and z-order moves; of these, only ZOrder is read by the code here, in Page.CanOrder and
 * Page.SetOrder.
 */
namespace Drawio
{
    public enum DrawTool
    {
        Select,
        Connector,
        Rectangle,
        Ellipse,
        Group,
        Text,
        Jack,
        Line,
        Grid,
        JumpSrc,
        JumpDst,
        Hub
    }

    public enum GridStyle
    {
        Line,
        Dot
    }

    public enum EditMode
    {
        None,
        Move,
        Draw,
        Size,
        Build,
        Rotate
    }

    public enum DrawState
    {
        Start,
        Resume,
        Stop
    }

    public enum MarkerStyle
    {
        Rect,
        Circle,
        Rhomb
    }

    public enum MarkerAction
    {
        None,
        Size,
        PinHead
    }

    /// <summary>
    /// Relationship joins blocks logically; Connection is a link between two jacks.
    /// </summary>
    public enum ConnectorType
    {
        Connection,
        Relationship
    }

    public enum HorzAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VertAlignment
    {
        Top,
        Middle,
        Bottom,
        Stretch
    }

    /// <summary>
    /// Page.CanOrder treats BringToFront and MoveForward as moves toward the top and the other two
    /// as moves toward the bottom; Page.SetOrder handles MoveBackward in its default branch, so any
    /// new value would act as a one-step move down.
    /// </summary>
    public enum ZOrder
    {
        BringToFront,
        SendBack,
        MoveForward,
        MoveBackward
    }

    public enum Alignment
    {
        Left,
        HorizCenter,
        Right,
        Top,
        VertCenter,
        Bottom
    }
}
