/*
 * Fixed English texts for Dropbox's entry in the picker and its sign-in callback page, plus the
 * placeholder icon that every provider shares.
 */
using System.Drawing;

namespace CloudStoragePicker.Dropbox
{
    internal class Resources
    {
        internal static string DROPBOX_SHORT_DESC { get { return "Dropbox"; } }

        internal static string DROPBOX_LONG_DESC { get { return "Open files stored in Dropbox."; } }

        internal static Icon DROPBOX_ICO { get { return PlaceholderIcon.Blank; } }

        // The language of Dropbox's sign-in callback page.
        internal static string AUTH_CALLBACK_LANG { get { return "en"; } }
    }
}
