using System.Drawing;

namespace CloudStoragePicker.MediaFire
{
    // The picker's part of MediaFire's strings (the service's part lies beside the service).
    internal partial class Resources
    {
        internal static string MEDIAFIRE_LONG_DESC { get { return "Open files stored in MediaFire."; } }

        internal static Icon MEDIAFIRE_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
