/*
 * Builds one MediaFireConfig when the class is first used and passes it to every new
 * MediaFireService created for an auth handler.
 */
namespace CloudStorageService.MediaFire
{
    public static class ServiceFactory
    {
        static readonly MediaFireConfig MediaFireConfig = MediaFireService.CreateConfig("YOUR_APPLICATION_ID", "YOUR_API_KEY");

        public static ICloudService Create(IAuthHandler handler)
        {
            return new MediaFireService(handler, MediaFireConfig);
        }
    }
}
