/*
 * Fixed English texts for FTP's entry in the picker, and the placeholder icon that every provider
 * shares.
 */
using System.Drawing;

namespace CloudStoragePicker.FTP
{
    internal class Resources
    {
        internal static string FTP_SHORT_DESC { get { return "FTP"; } }

        internal static string FTP_LONG_DESC { get { return "Open files on an FTP server."; } }

        internal static Icon FTP_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
