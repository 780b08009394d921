namespace IxmeDex.DOM.Expressions
{
    /// <summary>
    /// Signal references of expressions. Only its name is used (a `using static`); it has no
    /// members yet.
    /// </summary>
    public static class SReference
    {
    }
}

namespace IxmeDex.DOM.MacroBase
{
    /// <summary>
    /// Numbers of the block types the macro templates are built around.
    /// </summary>
    public static class MacroTagNumbers
    {
        /// <summary>Block type of a macro block (an instance of a macro template).</summary>
        public const ushort Macro = 103;

        /// <summary>Block type of the task block.</summary>
        public const ushort Task = 111;
    }
}
