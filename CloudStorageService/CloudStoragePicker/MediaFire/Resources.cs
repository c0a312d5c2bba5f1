using System.Drawing;

namespace CloudStoragePicker.MediaFire
{
    // MediaFire's strings: the service reads the account types and the provider's name in errors, the picker the rest.
    internal class Resources
    {
        /// <summary>
        /// Also the title of MediaFireLoginForm.
        /// </summary>
        internal static string MEDIAFIRE_SHORT_DESC { get { return "MediaFire"; } }

        internal static string MEDIAFIRE_PRO_ACCOUNT { get { return "MediaFire Pro"; } }

        internal static string MEDIAFIRE_FREE_ACCOUNT { get { return "MediaFire Basic"; } }

        internal static string MEDIAFIRE_LONG_DESC { get { return "Open files stored in MediaFire."; } }

        internal static Icon MEDIAFIRE_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
