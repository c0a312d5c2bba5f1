/*
 * Builds the Box cloud service from one OAuth2 configuration, created once in a static field, and
 * the caller's authorization handler.
 */
using CloudStorageService.OAuth2;

namespace CloudStorageService.Box
{
    // ServiceFactory class creates Box service
    public static class ServiceFactory
    {
        static readonly OAuth2Config boxConfig = BoxOAuth2.CreateConfig("YOUR_BOX_CLIENT_ID",
                                                                        "YOUR_BOX_CLIENT_SECRET",
                                                                        "https://redirect.example/cloudservices.htm");

        /// <summary>
        /// Each call returns a new BoxService; only the configuration object is shared.
        /// </summary>
        public static ICloudService Create(IAuthHandler handler)
        {
            return new BoxService(handler, boxConfig);
        }
    }
}
