/*
 * Builds OneDrive services that all share one OAuth2 configuration, created once with the class,
 * while each service gets the auth handler passed in.
 */
namespace CloudStorageService.OneDrive
{
    using CloudStorageService.OAuth2;

    // ServiceFactory class creates OneDrive service
    public static class ServiceFactory
    {
        static readonly OAuth2Config oneDriveConfig = OneDriveOAuth2.CreateConfig("YOUR_ONEDRIVE_CLIENT_ID", "YOUR_ONEDRIVE_CLIENT_SECRET");

        public static ICloudService Create(IAuthHandler handler)
        {
            return new OneDriveService(handler, oneDriveConfig);
        }
    }
}
