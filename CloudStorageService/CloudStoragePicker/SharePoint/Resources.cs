using System.Drawing;

namespace CloudStoragePicker.SharePoint
{
    // SharePoint's strings: the service reads the account types, the picker the rest.
    internal class Resources
    {
        internal static string SHAREPOINT_ADMIN_ACCOUNT { get { return "SharePoint site administrator"; } }

        internal static string SHAREPOINT_USER_ACCOUNT { get { return "SharePoint user"; } }

        internal static string SHAREPOINT_SHORT_DESC { get { return "SharePoint"; } }

        internal static string SHAREPOINT_LONG_DESC { get { return "Open files in the document libraries of a SharePoint site."; } }

        /// <summary>
        /// The shared blank icon, the same object every provider gets; it must not be disposed.
        /// </summary>
        internal static Icon SHAREPOINT_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
