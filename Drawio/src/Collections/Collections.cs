namespace ZalbeVik.Collections
{
    /// <summary>
    /// Holds the namespace ZalbeVik.Collections, which Render.cs imports; nothing in it is used.
    /// </summary>
    internal static class CollectionsNamespace
    {
    }
}
