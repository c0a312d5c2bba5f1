using System.Drawing;

namespace CloudStoragePicker.SharePoint
{
    // The picker's part of SharePoint's strings (the service's part lies beside the service).
    internal partial class Resources
    {
        internal static string SHAREPOINT_SHORT_DESC { get { return "SharePoint"; } }

        internal static string SHAREPOINT_LONG_DESC { get { return "Open files in the document libraries of a SharePoint site."; } }

        internal static Icon SHAREPOINT_ICO { get { return PlaceholderIcon.Blank; } }
    }
}
