namespace CloudStoragePicker.SharePoint
{
    // SharePoint's strings that the service reads (account type); the picker adds its own.
    internal partial class Resources
    {
        internal static string SHAREPOINT_ADMIN_ACCOUNT { get { return "SharePoint site administrator"; } }

        internal static string SHAREPOINT_USER_ACCOUNT { get { return "SharePoint user"; } }
    }
}
