using System.Drawing;

namespace CloudStoragePicker.SugarSync
{
    internal class Resources
    {
        internal static string SUGARSYNC_SHORT_DESC { get { return "SugarSync"; } }

        internal static string SUGARSYNC_LONG_DESC { get { return "Open files stored in SugarSync."; } }

        /// <summary>
        /// Shared blank icon; not to be disposed.
        /// </summary>
        internal static Icon SUGARSYNC_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
