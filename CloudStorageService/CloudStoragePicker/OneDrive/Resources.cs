/*
 * Fixed English texts for OneDrive's entry in the picker, and the placeholder icon that every
 * provider shares.
 */
using System.Drawing;

namespace CloudStoragePicker.OneDrive
{
    internal class Resources
    {
        internal static string ONEDRIVE_SHORT_DESC { get { return "OneDrive"; } }

        internal static string ONEDRIVE_LONG_DESC { get { return "Open files stored in OneDrive."; } }

        internal static Icon ONEDRIVE_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
