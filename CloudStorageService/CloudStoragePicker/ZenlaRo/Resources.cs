using System.Drawing;

namespace CloudStoragePicker.ZenlaRo
{
    internal class Resources
    {
        internal static string ZENLARO_SHORT_DESC { get { return "ZenlaRo"; } }

        internal static string ZENLARO_LONG_DESC { get { return "Open files stored in ZenlaRo."; } }

        /// <summary>
        /// Shared blank icon; not to be disposed.
        /// </summary>
        internal static Icon ZENLARO_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
