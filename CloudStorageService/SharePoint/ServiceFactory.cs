/*
 * Builds the SharePoint implementation of ICloudService around the given authentication handler.
 */
namespace CloudStorageService.SharePoint
{
    public static class ServiceFactory
    {
        public static ICloudService Create(IAuthHandler handler)
        {
            return new SharePointService (handler);
        }
    }
}
