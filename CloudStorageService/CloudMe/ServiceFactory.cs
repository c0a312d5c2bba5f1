/*
 * Builds the cloud service by wrapping the supplied authentication handler in a CloudMeService.
 */
using CloudStorageService.CloudMe;

namespace CloudStorageService.CloudMe
{
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new CloudMeService(handler);
        }
    }
}
