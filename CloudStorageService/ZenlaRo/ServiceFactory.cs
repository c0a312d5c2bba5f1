/*
 * Creates the ZenlaRo implementation of ICloudService by wrapping the given authentication handler
 * in a new ZenlaRoService.
 */
using AuthenticationService;
using CloudStorageService;
using CloudStorageService.ZenlaRo;

namespace CloudStorageService.ZenlaRo
{
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new ZenlaRoService(handler);
        }
    }
}
