/*
 * Short description, long description and icon that BoxPickerCreator passes to every Box picker.
 */
using System.Drawing;

namespace CloudStoragePicker.Box
{
    internal class Resources
    {
        internal static string BOX_SHORT_DESC { get { return "Box"; } }

        internal static string BOX_LONG_DESC { get { return "Open files stored in Box."; } }

        internal static Icon BOX_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
