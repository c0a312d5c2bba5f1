namespace CloudStoragePicker.MediaFire
{
    // MediaFire's strings that the service reads (account type, the provider's name in errors); the picker adds its own.
    internal partial class Resources
    {
        internal static string MEDIAFIRE_SHORT_DESC { get { return "MediaFire"; } }

        internal static string MEDIAFIRE_PRO_ACCOUNT { get { return "MediaFire Pro"; } }

        internal static string MEDIAFIRE_FREE_ACCOUNT { get { return "MediaFire Basic"; } }
    }
}
