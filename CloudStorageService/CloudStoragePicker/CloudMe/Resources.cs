/*
 * Short description, long description and icon that CloudMePickerCreator passes to every CloudMe
 * picker.
 */
using System.Drawing;

namespace CloudStoragePicker.CloudMe
{
    internal class Resources
    {
        internal static string CLOUDME_SHORT_DESC { get { return "CloudMe"; } }

        internal static string CLOUDME_LONG_DESC { get { return "Open files stored in CloudMe."; } }

        internal static Icon CLOUDME_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
