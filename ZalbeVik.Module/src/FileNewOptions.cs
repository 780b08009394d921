/*
 * Carries the settings for creating a new drawing file, meaning its data repository, grid, page
 * size and file details, as plain settable properties.
 */
using IxmeDex.DbAccess;

namespace ZalbeVik.Module
{
    /// <summary>
    /// What the New page hands to Module.FileNew.
    /// </summary>
    public class FileNewOptions
    {
        public DataRepository Data { get; set; }

        public int GridStep { get; set; }

        /// <summary>
        /// Width and height are plain integers, and nothing here checks their range or sets their
        /// units.
        /// </summary>
        public int PageWidth { get; set; }

        public int PageHeight { get; set; }

        public string Filename { get; set; }

        public string Author { get; set; }

        public string Comment { get; set; }
    }
}
