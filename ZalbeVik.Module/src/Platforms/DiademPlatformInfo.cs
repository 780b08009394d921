namespace ZalbeVik.Module.Platforms
{
    using System.IO;

    /// <summary>
    /// Facts about the running platform that the module needs when it builds paths by hand.
    /// </summary>
    public static class DiademPlatformInfo
    {
        /// <summary>
        /// The directory separator: '\' on Windows, '/' elsewhere.
        /// </summary>
        public static readonly char PathDelim = Path.DirectorySeparatorChar;
    }
}
